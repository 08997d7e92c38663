/*
 * Serves the main login-protected admin page, where one user's status, remaining normal time for
 * today, bonus time, cross counts per category and extra time per date can be viewed and set. It
 * returns an icon for "/favicon.ico" before any login check. A post with "a" makes _velgAction
 * compare each submitted value with the current state and collect the needed changes into one
 * composite action. HandleRequest runs that action through _dbcomm and redirects, keeping the
 * chosen user in a cookie. Any other request renders the AdminForm Razor template built by
 * _lagAdminForm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.IO;
using Common;
using Common.Regler;
using Common.Bokholderi;
using Common.Hjelpefunksjoner;
using RazorEngine;
using RazorEngine.Templating;

namespace InternalCommunications {
    public class AdminServer : SimpleWebServer {
        private string _url;
        private Common.IDBCommunication2 _dbcomm;
        private LoginManager _loginManager;

		/// <summary>
		/// View data for one user. The time values are preformatted strings, and Kryss maps
		/// category names to counts.
		/// </summary>
		public class BrukerInfo {
            public string Brukernavn { get; set; }
            public BrukerStatus Status { get; set; }
            public string GjenvaerendeNormaltid { get; set; }
            public string GjenvaerendeBonustid { get; set; }
            public IDictionary<string, int> Kryss { get; set; }
			public IDictionary<DateTime, string> Ekstratider { get; set; }
		}

		public class Modell {
			public Dictionary<int, BrukerInfo> Brukere { get; set; }
			public int ValgtBruker { get; set; }
		}

        public AdminServer(LoginManager loginManager,System.Action<string> logMessage, string url, Common.IDBCommunication2 dbcomm) : base(logMessage,url) {
			_url = url;
			_dbcomm = dbcomm;
			_loginManager = loginManager;
		}

		protected override void HandleRequest(HttpListenerContext ctx) {
            try {
                // Answered before the login check, so the icon loads without a session.
                if(ctx.Request.Url.PathAndQuery == "/favicon.ico") {
                    Stream formStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.TimeBreak.ico");
                    ctx.ReturnImage(formStream);
                    return;
                }
                if (_loginManager.CookieEllerLoginOK(ctx)) {
                    if (_dbcomm.GetNonPersistableRegelSett().Brukere.Any()) {
                        IDictionary<string, string> postData = ctx.GetPostData();

                        Action<IMutableTilstand> valgtAction = _velgAction(postData);
                        if (valgtAction != null) {
                            _dbcomm.PerformActionOnTilstand(t => valgtAction(t));
                            // Keeps the selected user across the redirect that follows.
                            if(postData.ContainsKey("b")) {
                                ctx.Response.SetCookie(new Cookie("bruker", postData["b"]));
                            }

                            ctx.Redirect(null);
                        } else {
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
                // A missing field, an unparseable index or an unknown status name all end up here
                // as a logged 404.
                _logMessage("Exception in AdminServer: " + ex + ", " + ex.StackTrace);
                Return404(ctx, "Internal error");
            }
		}

		/// <summary>
		/// The value of "a" is never checked, only whether it is present. The fields "normaltid_",
		/// "bonustid_", "status_" and "antallkryss_" are read with the user index appended, and a
		/// missing key throws. The collected actions run in this order: normal time, bonus time,
		/// status, crosses.
		/// </summary>
		private Action<IMutableTilstand> _velgAction(IDictionary<string, string> postDict) {
			string valgtBruker = "";
			string brukernavn = "";
            if(postDict.ContainsKey("b")) {
				valgtBruker = postDict["b"];
				brukernavn = _dbcomm.GetNonPersistableRegelSett().Brukere.ElementAt(int.Parse(valgtBruker));
			}

			if(postDict.ContainsKey("a")) {
				List<Action<IMutableTilstand>> actions = new List<Action<IMutableTilstand>>();

				string normaltidTekst = postDict["normaltid_" + valgtBruker];
				TimeSpan normaltid;
				if(_tryParseTimeSpanUnlimitedWithSeconds(normaltidTekst, out normaltid)) {
					actions.Add(t => {
									// Read when the action runs, so the difference is based on the
									// current state.
									double gjenvaerendeNormaltid = t.TilgjengligNormalTidIDag(_dbcomm.GetNonPersistableRegelSett(), brukernavn);

									double sekunder = normaltid.TotalSeconds;
									// Example: remaining 3600 s and entered "1:30" give 5400 -
									// 3600 = 1800 s of extra time added for today. If 0 is entered
									// while the remaining time is already negative, nothing is
									// changed.
									if(sekunder != 0 || gjenvaerendeNormaltid >= 0) {
										double sekunderForskjell = sekunder - gjenvaerendeNormaltid;

										t.LeggTilEkstratid(brukernavn, DateTime.Now.Date, sekunderForskjell);
									}
								});
				}

				string bonustidTekst = postDict["bonustid_" + valgtBruker];
				TimeSpan bonustid;
				if(_tryParseTimeSpanUnlimitedWithSeconds(bonustidTekst, out bonustid)) {
					actions.Add(t => {
									// Raising bonus time converts an empty set of crosses into
									// skal_oekes seconds. Lowering it removes at most the current
									// bonus, so with 600 s left and a target of 0 the change is
									// 600.
									double skal_oekes = bonustid.TotalSeconds - t.TilgjengeligBonusTid(brukernavn);
									if(skal_oekes > 0) {
										t.VeksleInnKryss(brukernavn, new Dictionary<string, int>(), skal_oekes);
									} else {
										double tidligere_bonustid = t.TilgjengeligBonusTid(brukernavn);
										double endring = Math.Min(-skal_oekes, tidligere_bonustid);
										t.RegistrerBrukAvBonusTid(brukernavn, endring);
									}
								});
				}

				string statusVerdi = postDict["status_" + valgtBruker];
				// Enum.Parse throws for a name that isn't a BrukerStatus value, so no action at
				// all is returned.
				BrukerStatus status = (BrukerStatus)Enum.Parse(typeof(BrukerStatus), statusVerdi);
				actions.Add(t => {
								// This reads and writes the rule set through
								// DBCommunicationsSingleton rather than _dbcomm, and only when the
								// status really changes.
								IRegelSett regelsett = DBCommunicationsSingleton.DbComm.GetNonPersistableRegelSett();
								if(status != regelsett.GetStatus(brukernavn)) {
									DBCommunicationsSingleton.DbComm.PerformActionOnRegelSett(r => r.SettStatus(brukernavn, status));
								}
							});

                int indeks = 0;
				// Categories are matched to form fields by position, so the third category reads
				// "antallkryss_{b}_2". A field that isn't a number skips that category.
				foreach(string kategori in _dbcomm.GetNonPersistableRegelSett().TilgjengeligeKategorier(brukernavn)) {
					string antallkryss = postDict["antallkryss_" + valgtBruker + "_" + indeks];
					int antall = 0;
					if(int.TryParse(antallkryss, out antall)) {
						// The previous count is read now, while the actions are built, not when
						// they run.
						int antallFraFoer = _dbcomm.GetNonPersistableTilstand().AntallKryss(brukernavn, kategori);
						if(antall > antallFraFoer) {
							actions.Add(t => t.LeggTilKryss(brukernavn, kategori, antall-antallFraFoer));
						} else if(antall < antallFraFoer) {
							// Example: 5 crosses before and 3 entered puts {kategori: 2} in the
							// dictionary, which is exchanged for 0 seconds, so those crosses are
							// removed without adding time.
							var dict = new Dictionary<string, int>();
							dict[kategori] = antallFraFoer-antall;
							actions.Add(t => t.VeksleInnKryss(brukernavn, dict, 0));
						}
					}
					++indeks;
				}

				return t => {
							foreach(var a in actions) {
								a(t);
							}
						};
            }
            return null;
		}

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
        /// Parses "H:M" or "H:M:S" with unlimited hours, so "2:05" becomes 2 h 5 min 0 s.
        /// Non-numeric or missing parts give false and a zero span.
        /// </summary>
        private bool _tryParseTimeSpanUnlimitedWithSeconds(string s, out TimeSpan span) {
			try {
				int t = int.Parse(s.Split(':')[0]);
				int m = int.Parse(s.Split(':')[1]);
				int seks = 0;
				if(s.Split(':').Count() > 2) {
					seks = int.Parse(s.Split(':')[2]);
				}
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
			
			return _lagAdminForm(_dbcomm.GetNonPersistableRegelSett(), _dbcomm.GetNonPersistableTilstand(), bruker);
        }

        private string _lagEmptyForm() {
            return "No user in database";
        }

        /// <summary>
        /// Returns the posted "b" only when it is a valid index string. Otherwise it returns the
        /// first user's name, which int.TryParse in _lagAdminForm turns into selection 0.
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
        /// Signed H:MM, so -5400 becomes "-1:30".
        /// </summary>
        static string _sekunderToString(double sekunder) {
            if(sekunder >= 0) {
                return _sekunderToStringPositiv(sekunder);
            }
            return "-"+_sekunderToStringPositiv(-sekunder);
        }

        static string _sekunderToStringPositiv(double sekunder) {
            var span = TimeSpan.FromSeconds(sekunder);
            return string.Format("{0}:{1:00}", (int)span.TotalHours, span.Minutes);
        }

        /// <summary>
        /// Signed H:MM:SS, with hours taken from the truncated TotalHours, so 90061 becomes
        /// "25:01:01".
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

        private string _lagAdminForm(IRegelSett regelsett, ITilstand tilstand, string bruker) {
			Stream formStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.AdminForm.cshtml");
			using var formReader = new StreamReader(formStream);
			string formTemplate = formReader.ReadToEnd();

			Dictionary<int, BrukerInfo> brukere = new Dictionary<int, BrukerInfo>();
			// The keys follow list order, so they match the "b" indices posted by the form.
			int i = 0;
			foreach(string bruk in regelsett.Brukere) {
				brukere[i] = new BrukerInfo {
					Brukernavn = bruk,
					Status = regelsett.GetStatus(bruk),
					GjenvaerendeNormaltid = _sekunderToStringMedSekunder(Math.Max(0, tilstand.TilgjengligNormalTidIDag(regelsett, bruk))),
					GjenvaerendeBonustid = _sekunderToStringMedSekunder(Math.Max(0, tilstand.TilgjengeligBonusTid(bruk))),
					Kryss = tilstand.AntallKryss(regelsett, bruk),
					Ekstratider = tilstand.TilgjengeligEkstratidSekunder(bruk).ToDictionary(kv => kv.Key, kv => _sekunderToString(kv.Value))
				};
				
				++i;
			}

            int valgtBruker = 0;
            int.TryParse(bruker, out valgtBruker);

			var model = new Modell() {
				Brukere = brukere,
				ValgtBruker = valgtBruker
			};

			// Registers the header template in Engine.Razor before the form is rendered.
			_lastInnHeaderTemplate();

			return Engine.Razor.RunCompile(formTemplate, "AdminForm", typeof(Modell), model);
		}

		/// <summary>
		/// Compiles the embedded header template under the key "Header.cshtml" and discards the
		/// output.
		/// </summary>
		void _lastInnHeaderTemplate() {
			Stream headerStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.Header.cshtml");
			using var headerReader = new StreamReader(headerStream);
			string headerTemplate = headerReader.ReadToEnd();

			Engine.Razor.RunCompile(headerTemplate, "Header.cshtml", typeof(int), 1);
		}
    }
}
