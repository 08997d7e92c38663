/*
 * Serves a login-protected page for viewing and changing each user's extra time per date.
 * HandleRequest checks the login, then passes the posted fields to _velgAction, which turns them
 * into a deferred change to the shared state. If it returns one, that change is run through
 * _dbcomm, the chosen user index is saved in the "bruker" cookie and the browser is redirected.
 * Otherwise _lagHtmlForm renders a Razor template from the assembly's embedded resources, with the
 * user chosen from the cookie or the posted "b". Users are identified everywhere by their position
 * in the rule set's user list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Net;
using System.IO;
using Common.Regler;
using Common.Bokholderi;
using Common.Hjelpefunksjoner;
using RazorEngine;
using RazorEngine.Templating;

namespace InternalCommunications {
    public class AdjustmentsServer : SimpleWebServer {
        private string _url;
        private Common.IDBCommunication2 _dbcomm;
        private LoginManager _loginManager;

		/// <summary>
		/// View data for one user. Ekstratider maps each date to that day's extra time, already
		/// formatted as signed H:MM.
		/// </summary>
		public class BrukerInfo {
			public string Brukernavn { get; set; }
			public IDictionary<DateTime, string> Ekstratider { get; set; }
		}

		/// <summary>
		/// Template model. Brukere is keyed by each user's position in the rule set list, the same
		/// number that is posted as "b", and ValgtBruker picks the user the page shows.
		/// </summary>
		public class Modell {
			public Dictionary<int, BrukerInfo> Brukere { get; set; }
			public int ValgtBruker { get; set; }
		}

        public AdjustmentsServer(LoginManager loginManager,System.Action<string> logMessage, string url, Common.IDBCommunication2 dbcomm) : base(logMessage, url) {
			_url = url;
			_dbcomm = dbcomm;
			_loginManager = loginManager;
		}

		protected override void HandleRequest(HttpListenerContext ctx) {
            try {
                if (_loginManager.CookieEllerLoginOK(ctx)) {
                    // With no users there is nothing to adjust, so the request is sent to the rule
                    // setup page instead.
                    if (_dbcomm.GetNonPersistableRegelSett().Brukere.Any()) {
                        IDictionary<string, string> postData = ctx.GetPostData();

                        Action<IMutableTilstand> valgtAction = _velgAction(postData);
                        if (valgtAction != null) {
                            _dbcomm.PerformActionOnTilstand(t => valgtAction(t));
                            // The cookie keeps the selected user across the redirect, because the
                            // request that follows carries no form data.
                            if(postData.ContainsKey("b")) {
                                ctx.Response.SetCookie(new Cookie("bruker", postData["b"]));
                            }

                            ctx.Redirect(null);
                        } else {
                            // A "bruker" cookie wins over the posted "b", which _lagHtmlForm only
                            // uses when this stays null.
                            string brukernavn = null;
                            Cookie brukerCookie = ctx.Request.Cookies["bruker"];
                            if (brukerCookie != null) {
                                brukernavn = brukerCookie.Value;
                            }
                            ReturnString(ctx, _lagHtmlForm(postData, brukernavn));
                        }
                    } else {
                        ctx.Redirect(CommonConfig.UrlFolders.RegelSetupServerFolder);
                    }
                }
            } catch(Exception ex) {
                // Any failure, including a missing form field or a badly formatted date, is logged
                // and answered with 404 "Internal error".
                _logMessage("Exception in AddjustmentsServer: " + ex + ", " + ex.StackTrace);
                Return404(ctx, "Internal error");
            }
		}

		/// <summary>
		/// Returns null when no "a" is posted or the time can't be parsed, and HandleRequest then
		/// renders the form instead of redirecting. The returned lambdas do their work later,
		/// inside PerformActionOnTilstand.
		/// </summary>
		private Action<IMutableTilstand> _velgAction(IDictionary<string, string> postDict) {
			string valgtBruker = "";
            string brukernavn = "";
            if (postDict.ContainsKey("b")) {
				valgtBruker = postDict["b"];
				// "b" is an index: int.Parse throws on a non-number and ElementAt throws when it
				// is out of range.
				brukernavn = _dbcomm.GetNonPersistableRegelSett().Brukere.ElementAt(int.Parse(valgtBruker));
            }

			if(postDict.ContainsKey("a")) {
				switch(postDict["a"]) {
					case "LeggTilEkstraTid":
						string dag = postDict["datoFormatert"];
						DateTime dato = DateTime.ParseExact(dag, "yyyy-MM-dd", CultureInfo.InvariantCulture);

						bool funksjonAdd = postDict["funksjon"] == "add";
						int sign = funksjonAdd ? 1 : -1;

						// Each user's time field carries that user's index as a suffix, so b=2
						// reads "tid_2". For example, "1:30" with funksjon "add" gives +5400
						// seconds, and any other funksjon gives -5400.
						string tid = postDict["tid_"+valgtBruker];
						TimeSpan tidsspenn;
						if(_tryParseTimeSpanUnlimited(tid, out tidsspenn)) {
							return t => t.LeggTilEkstratid(brukernavn, dato, sign * tidsspenn.TotalSeconds);
						}
						break;

					case "SlettEkstratid":
						string dagSlett = postDict["datoFormatert"];
						DateTime datoSlett = DateTime.ParseExact(dagSlett, "yyyy-MM-dd", CultureInfo.InvariantCulture);

						// Adds the negative of the extra time available on that date, read from
						// the state when the action runs, so that day's balance ends at zero.
						return t => t.LeggTilEkstratid(brukernavn, datoSlett, -t.TilgjengeligEkstratidSekunder(brukernavn, datoSlett));
				}
            }
            return null;
		}

        /// <summary>
        /// Parses "H:M" with hours not limited to 0–23, so "30:15" becomes 30 h 15 min. Parts after
        /// the second are ignored, and a missing or non-numeric part gives false and a zero span.
        /// </summary>
        private bool _tryParseTimeSpanUnlimited(string s, out TimeSpan span) {
			try {
				int t = int.Parse(s.Split(':')[0]);
				span = new TimeSpan(t, int.Parse(s.Split(':')[1]), 0);
			} catch(Exception) {
				span = new TimeSpan(0);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Same as above, but a third part for seconds is required, so "1:30" fails because there
        /// is no element at index 2.
        /// </summary>
        private bool _tryParseTimeSpanUnlimitedWithSeconds(string s, out TimeSpan span) {
			try {
				int t = int.Parse(s.Split(':')[0]);
				int m = int.Parse(s.Split(':')[1]);
				int seks = int.Parse(s.Split(':')[2]);
				span = new TimeSpan(t, m, seks);
			} catch(Exception) {
				span = new TimeSpan(0);
				return false;
			}
			return true;
		}

        private string _lagHtmlForm(IDictionary<string, string> postDict, string bruker) {
		    IRegelSett regelsett = _dbcomm.GetNonPersistableRegelSett();
			ITilstand tilstand = _dbcomm.GetNonPersistableTilstand();

            if(bruker == null) {
                bruker = _valgtBruker(regelsett, postDict);
            }
			
			return _lagAdjustmentsForm(_dbcomm.GetNonPersistableRegelSett(), _dbcomm.GetNonPersistableTilstand(), bruker);
        }

        private string _lagEmptyForm() {
            return "No user in database";
        }

        /// <summary>
        /// Returns the posted "b" only when it matches a valid index string. Otherwise it returns
        /// the first user's name, and _lagAdjustmentsForm's int.TryParse on that name leaves the
        /// selection at 0.
        /// </summary>
        private string _valgtBruker(IRegelSett regelsett, IDictionary<string, string> postDict) {
			if(postDict.ContainsKey("b")) {
				string brukerNrString = postDict["b"];
                if (brukerNrString != null && regelsett.Brukere.Select((navn, nr) => nr.ToString()).Contains(brukerNrString)) {
                    return brukerNrString;
                }
            }

            return regelsett.Brukere.FirstOrDefault();
        }

        /// <summary>
        /// Formats a signed number of seconds as H:MM, so -5400 becomes "-1:30". The sign is split
        /// off here because the helper formats the absolute value.
        /// </summary>
        static string _sekunderToString(double sekunder) {
            if(sekunder >= 0) {
                return _sekunderToStringPositiv(sekunder);
            }
            return "-"+_sekunderToStringPositiv(-sekunder);
        }

        static string _sekunderToStringPositiv(double sekunder) {
            var span = TimeSpan.FromSeconds(sekunder);
            // Hours come from TotalHours, truncated, so 90000 seconds prints "25:00" rather than
            // wrapping at one day.
            return string.Format("{0}:{1:00}", (int)span.TotalHours, span.Minutes);
        }

        /// <summary>
        /// Same with a seconds field, so 3725 becomes "1:02:05".
        /// </summary>
        static string _sekunderToStringMedSekunder(double sekunder) {
            if(sekunder >= 0) {
                return _sekunderToStringMedSekunderPositiv(sekunder);
            }
            return "-"+_sekunderToStringMedSekunderPositiv(-sekunder);
        }

        static string _sekunderToStringMedSekunderPositiv(double sekunder) {
            var span = TimeSpan.FromSeconds(sekunder);
            return string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        private string _lagAdjustmentsForm(IRegelSett regelsett, ITilstand tilstand, string bruker) {
			Stream formStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.AdjustmentsForm.cshtml");
			using var formReader = new StreamReader(formStream);
			string formTemplate = formReader.ReadToEnd();

			Dictionary<int, BrukerInfo> brukere = new Dictionary<int, BrukerInfo>();
			int i = 0;
			// i counts in list order, so each key equals the index the form posts back as "b".
			foreach(string bruk in regelsett.Brukere) {
				brukere[i] = new BrukerInfo {
					Brukernavn = bruk,
					Ekstratider = tilstand.TilgjengeligEkstratidSekunder(bruk).ToDictionary(kv => kv.Key, kv => _sekunderToString(kv.Value))
				};
				
				++i;
			}

            int valgtBruker = 0;
            // A cookie or posted value that isn't a number leaves valgtBruker at 0, which is the
            // first user.
            int.TryParse(bruker, out valgtBruker);

			var model = new Modell() {
				Brukere = brukere,
				ValgtBruker = valgtBruker
			};

			// The header is compiled before the form is rendered, so it is already registered with
			// Engine.Razor when the form template runs.
			_lastInnHeaderTemplate();

			return Engine.Razor.RunCompile(formTemplate, "AdjustmentsForm", typeof(Modell), model);
		}

		/// <summary>
		/// Compiles the embedded header template under the key "Header.cshtml" and discards its
		/// output. Only its registration in Engine.Razor is used.
		/// </summary>
		void _lastInnHeaderTemplate() {
			Stream headerStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.Header.cshtml");
			using var headerReader = new StreamReader(headerStream);
			string headerTemplate = headerReader.ReadToEnd();

			Engine.Razor.RunCompile(headerTemplate, "Header.cshtml", typeof(int), 1);
		}
    }
}
