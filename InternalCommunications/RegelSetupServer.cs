/*
 * Serves a page, behind a login check, for editing each user's time rules, and also serves the
 * sound files that page uses without that check. Each request goes through HandleRequest. The
 * posted form fields go to _velgAction, which either returns a change to apply to the stored rule
 * set through IDBCommunication2, or edits the posted field dictionary in place to add or remove
 * rows that exist only in the form. The page is then rebuilt by _lagRegelSetupForm. It reads each
 * user's values back from the posted fields when they are complete and from the stored rules
 * otherwise, then renders an embedded Razor template. Lists are encoded as field names with
 * zero-based indices that must stay contiguous, since every reader stops at the first missing
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Reflection;
using System.Globalization;
using System.DirectoryServices;
using System.Management;
using Common;
using Common.Regler;
using RazorEngine;
using RazorEngine.Templating;
using CommonConfig;

namespace InternalCommunications
{
   /// <summary>
   /// Web server for the rule setup page. Besides the three fields set in the constructor it keeps
   /// nothing between requests; everything else travels in the posted form fields or lives in the
   /// rule set behind _dbcomm.
   /// </summary>
   public class RegelSetupServer : SimpleWebServer
   { 
      private string _url;
      /// <summary>
      /// Source of the rule set: GetNonPersistableRegelSett gives an IRegelSett used for lookups
      /// and rendering, while PerformActionOnRegelSett hands an IMutableRegelSett to a change.
      /// </summary>
      private IDBCommunication2 _dbcomm;
      /// <summary>
      /// Decides per request whether the caller may see and change the rules.
      /// </summary>
      private LoginManager _loginManager;

      /// <summary>
      /// The url is passed to the base class as the only element of its array of addresses.
      /// </summary>
      public RegelSetupServer(LoginManager loginManager, Action<string> logMessage, string url, IDBCommunication2 dbcomm) 
         : base(logMessage, new[] { url })
      {
         _url = url;
         _dbcomm = dbcomm;
         _loginManager = loginManager;
      }

      protected override void HandleRequest(HttpListenerContext ctx)
      {
         try
         {
            // Sound requests are answered before the login check, and only for names found in
            // Lyder.TilgjengeligeLyder, so only listed names ever reach Lyder.HentLyd.
            if (ctx.Request.QueryString["snd"] != null)
            {
               string lydnavn = ctx.Request.QueryString["snd"];
               if (Lyder.TilgjengeligeLyder.Contains(lydnavn))
               {
                  // The .mp3 extension is added here; the list is matched against the bare name.
                  ctx.ReturnImage(Lyder.HentLyd(lydnavn + ".mp3"));
               }
               else
               {
                  ctx.Return404("Sound file not found");
               }
               return;
            }

            // The form is processed only when the login check passes; otherwise this method writes
            // no response itself.
            if (_loginManager.CookieEllerLoginOK(ctx))
            {
               var givenValues = ctx.GetPostData();

               List<string> errors;
               Action<IMutableRegelSett> valgtAction;
               // _velgAction may rewrite givenValues in place by adding or removing form rows, so
               // the dictionary used below can differ from what was posted.
               _velgAction(givenValues, out valgtAction, out errors);

               // brukernr is the selected user's index in Brukere as a string. It is read after
               // _velgAction because that call may change "b", for example after a user is added.
               string brukernr = null;
               if (givenValues.ContainsKey("b"))
               {
                  brukernr = givenValues["b"];
               }

               // A non-null action means a stored change. After it runs, only the open-editor
               // flags of the current user are kept, so the page is rebuilt from the stored rules
               // rather than from the posted values.
               if (valgtAction != null)
               {
                  _dbcomm.PerformActionOnRegelSett(t => valgtAction(t));

                  // Example: for user 2, a posted vis_rediger_intervaller_2_Monday survives as
                  // "true", while tid_2_Monday and every other field is dropped.
                  givenValues = givenValues.Where(k => k.Key.StartsWith(string.Format("vis_rediger_intervaller_{0}_", brukernr)))
                                           .ToDictionary(i => i.Key, i => "true");
               }

               // Reached both after a stored change and after a form-only edit; in the second case
               // the edited dictionary is rendered as is, which keeps unsaved input on the page.
               ReturnString(ctx, _lagHtmlForm(givenValues, brukernr, errors));
            }
         }
         catch (Exception e)
         {
            // Any failure ends here, including a missing form key or a bad number inside a field
            // name, and is answered with a 404 page.
            _logMessage("Exception in RegelSetupServer: " + e + ", " + e.StackTrace);
            Return404(ctx, "Internal error");
         }
      }

      /// <summary>
      /// Works out which button was pressed from the posted field names. Some buttons set action
      /// and return at once. The form-only edits, which add or remove rows for warnings,
      /// categories, cross rules and intervals, change postDict and fall through. Later checks
      /// therefore see the edited dictionary, and action stays null unless the save key "a" is also
      /// present. errors collects the keys of fields that failed to parse, so the template can mark
      /// them.
      /// </summary>
      private void _velgAction(IDictionary<string, string> postDict, out Action<IMutableRegelSett> action, out List<string> errors)
      {
         errors = new List<string>();
         action = null;

         var brukernr = "";
         var brukernavn = "";
         if (postDict.ContainsKey("b"))
         {
            brukernr = postDict["b"];
            // "b" is a position in Brukere. int.Parse throws on a non-number and ElementAt throws
            // on an index out of range; both end in HandleRequest's catch.
            brukernavn = _dbcomm.GetNonPersistableRegelSett().Brukere.ElementAt(int.Parse(brukernr));
         }

         if (postDict.ContainsKey("LeggTilBruker"))
         {
            // Adding a user sets both out values and skips every other check.
            _leggTilBruker(postDict, out action, out errors);
            return;
         }

         // The button's name suffix is not read; the user deleted is the one chosen by "b".
         if (postDict.Keys.FirstOrDefault(k => k.StartsWith("delete_user_")) != null)
         {
            action = t => t.SlettBruker(brukernavn);
            return;
         }

         if (postDict.Keys.Any(k => k.StartsWith("copy_user_")))
         {
            // The target is the selected user, resolved now. The source is the index in that
            // user's copy_from_ field, resolved only when the action runs.
            action = t => _kopierBruker(t, postDict[string.Format("copy_from_{0}", brukernr)], brukernavn);
            return;
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith(string.Format("skjul_rediger_intervaller_{0}_", brukernr))) != null)
         {
            // Vi lukker editorelementet ved å fjerne det fra postData, 
            // slik at kontrollen frem til nå vises som en ren tekstoversikt.
            var id = postDict.Keys.First(k => k.StartsWith(string.Format("skjul_rediger_intervaller_{0}_", brukernr))).Replace(string.Format("skjul_rediger_intervaller_{0}_", brukernr), "");
            // Example: for user 0 and skjul_rediger_intervaller_0_Monday, the id is Monday and
            // vis_rediger_intervaller_0_Monday is removed.
            postDict.Remove(string.Format("vis_rediger_intervaller_{0}_{1}", brukernr, id));
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith(string.Format("knapp_vis_rediger_intervaller_{0}_", brukernr))) != null)
         {
            // Opening one day's interval editor first closes every open editor of this user, so at
            // most one is open after this step.
            foreach (var visRediger in postDict.Keys.Where(k => k.StartsWith(string.Format("vis_rediger_intervaller_{0}_", brukernr))).ToList())
            {
               postDict.Remove(visRediger);
            }

            // Substring(6) strips the leading "knapp_", turning
            // knapp_vis_rediger_intervaller_0_Friday into the flag
            // vis_rediger_intervaller_0_Friday.
            postDict[postDict.Keys.FirstOrDefault(k => k.StartsWith(string.Format("knapp_vis_rediger_intervaller_{0}_", brukernr))).Substring(6)] = "true";
         }

         // Adding an interval only grows the form; the return skips the save branch, so nothing is
         // stored.
         if (postDict.Keys.Any(k => k.StartsWith("legg_til_intervall_")))
         {
            _leggTilIntervall(postDict, brukernr);
            return;
         }

         // Unlike adding, deletion does not return, so a save posted in the same request runs on
         // the shortened list.
         if (postDict.Keys.Any(k => k.StartsWith("slett_intervall_")))
         {
            _slettIntervall(postDict, brukernr);
         }

         // Copying one day's intervals to the whole week is stored right away, without the save
         // button.
         if (postDict.Keys.Any(k => k.StartsWith("kopier_intervaller_")))
         {
            action = _lagKopierIntervallerAction(postDict, brukernavn, brukernr, errors);
            return;
         }

         if (postDict.ContainsKey("leggTilAdvarsel"))
         {
            // The new index is the number of keys starting with advarseltid_, across every user in
            // the post. If only this user has warnings 0 and 1, it is 2.
            var maxAdvarsel = postDict.Keys.Count(s => s.StartsWith("advarseltid_"));

            postDict[String.Format("advarseltid_{0}_{1}", brukernr, maxAdvarsel)] = "00:00";
            postDict[String.Format("advarseltekst_{0}_{1}", brukernr, maxAdvarsel)] = "<Enter warning message here>";
            postDict[String.Format("advarsellyd_{0}_{1}", brukernr, maxAdvarsel)] = null;
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith("slettAdvarsel_")) != null)
         {
            var advarselIndexStr = postDict.Keys.FirstOrDefault(k => k.StartsWith("slettAdvarsel_"));
            // Substring(14) drops "slettAdvarsel_" and leaves the index, so slettAdvarsel_3 gives
            // 3.
            var advarselIndex = int.Parse(advarselIndexStr.Substring(14));
            // Slettet advarsel: alle senere advarsler flyttes ett trinn ned, så indeksene fortsatt
            // er sammenhengende fra 0. Deretter fjernes den siste plassen. Hvis 0, 1 og 2 finnes
            // og 1 slettes, kopieres 2 til 1, og 2 fjernes. Leserne stopper ved første manglende
            // indeks, så et hull ville skjult resten. Lyden flyttes sammen med tid og tekst.
            while (postDict.ContainsKey(String.Format("advarseltid_{0}_{1}", brukernr, advarselIndex + 1)))
            {
               postDict[String.Format("advarseltid_{0}_{1}", brukernr, advarselIndex)] = postDict[String.Format("advarseltid_{0}_{1}", brukernr, advarselIndex + 1)];
               postDict[String.Format("advarseltekst_{0}_{1}", brukernr, advarselIndex)] = postDict[String.Format("advarseltekst_{0}_{1}", brukernr, advarselIndex + 1)];
               postDict[String.Format("advarsellyd_{0}_{1}", brukernr, advarselIndex)] = postDict[String.Format("advarsellyd_{0}_{1}", brukernr, advarselIndex + 1)];
               advarselIndex++;
            }
            postDict.Remove(String.Format("advarseltid_{0}_{1}", brukernr, advarselIndex));
            postDict.Remove(String.Format("advarseltekst_{0}_{1}", brukernr, advarselIndex));
            postDict.Remove(String.Format("advarsellyd_{0}_{1}", brukernr, advarselIndex));
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith("leggTilKategori_")) is string leggTilKategoriStr)
         {
            // Substring(16) drops "leggTilKategori_" and leaves the cross-rule index i.
            var i = int.Parse(leggTilKategoriStr.Substring(16));
            // Categories of rule i are numbered from 0, so their count is the next free index:
            // with categories 0 and 1 the new one is 2.
            var maxCategory = postDict.Keys.Count(s => s.StartsWith($"kryssregel_kategori_{brukernr}_{i}_"));

            postDict[$"kryssregel_kategori_{brukernr}_{i}_{maxCategory}"] = "<enter category name>";
            // A new category needs one check by default, the smallest count _lesKryssregel
            // accepts.
            postDict[$"kryssregel_antallkryss_{brukernr}_{i}_{maxCategory}"] = "1";
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith("slettKategori_")) is string slettKategoriStr)
         {
            // The suffix has the form i_j, meaning cross-rule index and then category index;
            // slettKategori_1_0 deletes category 0 of rule 1.
            var slettKategoriStrSuffix = slettKategoriStr.Substring(14);
            var slettKategoriIStrSplit = slettKategoriStrSuffix.Split('_');
            var i = int.Parse(slettKategoriIStrSplit[0]);

            // Fjern kategorien
            {
               var categoryIndex = int.Parse(slettKategoriIStrSplit[1]);
               // Later categories move down one index and then the last slot is removed, which
               // keeps the indices contiguous for the readers.
               while (postDict.ContainsKey($"kryssregel_kategori_{brukernr}_{i}_{categoryIndex + 1}"))
               {
                  postDict[$"kryssregel_kategori_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_kategori_{brukernr}_{i}_{categoryIndex + 1}"];
                  postDict[$"kryssregel_antallkryss_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_antallkryss_{brukernr}_{i}_{categoryIndex + 1}"];
                  categoryIndex++;
               }

               postDict.Remove($"kryssregel_kategori_{brukernr}_{i}_{categoryIndex}");
               postDict.Remove($"kryssregel_antallkryss_{brukernr}_{i}_{categoryIndex}");
            }

            // Dersom kryssregelen sto igjen uten kategorier, fjern kryssregelen
            if(!postDict.Keys.Any(s => s.StartsWith($"kryssregel_kategori_{brukernr}_{i}_")))
            {
               // Later rules move down one index, carrying their categories, counts and bonus
               // time. i ends at the old last index, whose bonus time is then removed.
               while (postDict.ContainsKey($"kryssregel_bonustid_{brukernr}_{i + 1}"))
               {
                  for (int categoryIndex = 0; postDict.ContainsKey($"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}"); categoryIndex++)
                  {
                     postDict[$"kryssregel_kategori_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}"];
                     postDict[$"kryssregel_antallkryss_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_antallkryss_{brukernr}_{i + 1}_{categoryIndex}"];
                     postDict.Remove($"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}");
                  }

                  postDict[$"kryssregel_bonustid_{brukernr}_{i}"] = postDict[$"kryssregel_bonustid_{brukernr}_{i + 1}"];
                  i++;
               }

               postDict.Remove($"kryssregel_bonustid_{brukernr}_{i}");
            }
         }

         if (postDict.ContainsKey("leggTilKryssregel"))
         {
            // As with warnings, the new index counts the bonus-time keys of every user in the
            // post.
            var maxIndex = postDict.Keys.Count(s => s.StartsWith($"kryssregel_bonustid_"));

            // A new cross rule starts with 30 minutes of bonus time and one placeholder category
            // that needs one check.
            postDict[$"kryssregel_bonustid_{brukernr}_{maxIndex}"] = "00:30";
            postDict[$"kryssregel_kategori_{brukernr}_{maxIndex}_0"] = "<enter category name>";
            postDict[$"kryssregel_antallkryss_{brukernr}_{maxIndex}_0"] = "1";
         }

         if (postDict.Keys.FirstOrDefault(k => k.StartsWith("slettKryssregel_")) is string slettKryssregelStr)
         {
            // Substring(16) drops "slettKryssregel_" and leaves the rule index.
            var i = int.Parse(slettKryssregelStr.Substring(16));
            {
               {
                  // The deleted rule's categories are removed first, so that a following rule with
                  // fewer categories, once moved into slot i, leaves none of them behind.
                  foreach (var removablePostDictKey in postDict.Keys.Where(s => s.StartsWith($"kryssregel_kategori_{brukernr}_{i}_")).ToList())
                  {
                     postDict.Remove(removablePostDictKey);
                  }
               }

               // Following rules move down one slot, in the same way as for category deletion.
               while (postDict.ContainsKey($"kryssregel_bonustid_{brukernr}_{i + 1}"))
               {
                  for (int categoryIndex = 0; postDict.ContainsKey($"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}"); categoryIndex++)
                  {
                     postDict[$"kryssregel_kategori_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}"];
                     postDict[$"kryssregel_antallkryss_{brukernr}_{i}_{categoryIndex}"] = postDict[$"kryssregel_antallkryss_{brukernr}_{i + 1}_{categoryIndex}"];
                     postDict.Remove($"kryssregel_kategori_{brukernr}_{i + 1}_{categoryIndex}");
                  }

                  postDict[$"kryssregel_bonustid_{brukernr}_{i}"] = postDict[$"kryssregel_bonustid_{brukernr}_{i + 1}"];
                  i++;
               }

               {
                  // The category keys left at the old last index are cleared before its bonus time
                  // is removed.
                  foreach (var removablePostDictKey in postDict.Keys.Where(s => s.StartsWith($"kryssregel_kategori_{brukernr}_{i}_")).ToList())
                  {
                     postDict.Remove(removablePostDictKey);
                  }
               }

               postDict.Remove($"kryssregel_bonustid_{brukernr}_{i}");
            }
         }

         // The save button. Every field of the selected user is parsed and each change is queued
         // as a separate step. The steps become the action only when no field failed, so a save
         // either stores everything or nothing.
         if (postDict.ContainsKey("a"))
         {
            var actions = new List<Action<IMutableRegelSett>>();

            foreach (var day in _alleDagerList)
            {
               // tid_ fields hold the normal time for each day; the indexer throws if a day is
               // missing from the post.
               var timeString = postDict[$"tid_{brukernr}_{day}"];
               TimeSpan nyNormalTid = default(TimeSpan);
               // The h:mm pattern cannot read hour 24, so a full day is handled on its own:
               // "24:00" gives 86400 seconds, while "7:30" gives 27000.
               if (timeString == "24:00")
               {
                  nyNormalTid = new TimeSpan(24, 0, 0);
                  actions.Add(t => t.SettNormaltidSekunder(brukernavn, day, nyNormalTid.TotalSeconds));
               }
               else if (!TimeSpan.TryParseExact(timeString, @"h\:mm", null, out nyNormalTid))
               {
                  // Error keys name the failing field so the page can mark it.
                  errors.Add($"EndreNormalTid_{ brukernr }_{ day }");
               }
               else
               {
                  actions.Add(t => t.SettNormaltidSekunder(brukernavn, day, nyNormalTid.TotalSeconds));
               }

               // _lesTillatteTiderDag adds interval errors to errors itself and also opens that
               // day's editor.
               var nyTillatteTider = _lesTillatteTiderDag(postDict, brukernr, day, errors);
               actions.Add(t => t.SettTillattTid(brukernavn, day, nyTillatteTider));
            }

            // Unknown values fall back to no reaction when the time is used up.
            var ontimeout = _parseOnTimeout(postDict["ontimeout_" + brukernr]);
            actions.Add(t => t.SettHandlingVedOppbruktTid(brukernavn, ontimeout));

            var nyeAdvarsler = new List<AdvarselInfo>();
            // Warnings are read from index 0 up to the first missing index.
            for (int i = 0; postDict.ContainsKey($"advarseltid_{brukernr}_{i}"); i++)
            {
               var tidspunkt = postDict[$"advarseltid_{brukernr}_{i}"];
               TimeSpan t;
               if (!TimeSpan.TryParseExact(tidspunkt, @"h\:mm", null, out t))
               {
                  errors.Add($"advarseltid_{brukernr}_{i}");
               }
               else
               {
                  var advarselTekst = postDict[$"advarseltekst_{brukernr}_{i}"];
                  var advarselLyd = postDict[$"advarsellyd_{brukernr}_{i}"];
                  // The text "(none)" from the form means no sound and is stored as null.
                  if (advarselLyd == "(none)") { advarselLyd = null; }
                  nyeAdvarsler.Add(new AdvarselInfo { SekunderIgjen = t.TotalSeconds, AdvarselTekst = advarselTekst, AdvarselLyd = advarselLyd });
               }
            }
            // All stored warnings are deleted and the parsed list is added, so the form's list
            // replaces the stored one; ToList takes a separate list before the deletions start.
            actions.Add(t =>
            {
               t.Advarsler(brukernavn).ToList().ForEach(adv => t.SlettAdvarsel(brukernavn, adv));
               nyeAdvarsler.ForEach(adv => t.LeggTilAdvarsel(brukernavn, adv));
            });

            var nyeKryssregler = new List<IKryssRegel>();
            // A rule that fails adds its own error keys, and the rest keep parsing, so every bad
            // field is reported in one pass.
            for (int i = 0; postDict.ContainsKey($"kryssregel_bonustid_{brukernr}_{i}"); i++)
            {
               IKryssRegel nyRegel;
               try
               {
                  nyRegel = _lesKryssregel(postDict, brukernr, i);
                  nyeKryssregler.Add(nyRegel);
               }
               catch (ParseException e)
               {
                  errors.AddRange(e.Errors);
               }
            }
            // Cross rules are replaced as a whole, like warnings.
            actions.Add(t => t.SettKryssRegler(brukernavn, nyeKryssregler));

            // The policy field is optional, and without it that setting is left unchanged;
            // "restricted" stores true, and any other value stores false.
            if (postDict.ContainsKey("bonus_time_range_policy_" + brukernr))
            {
               bool bareTilTillatte = postDict["bonus_time_range_policy_" + brukernr] == "restricted";
               actions.Add(t => t.SettTillattTidBonusTidBareTilTillatteTider(brukernavn, bareTilTillatte));
            }

            if (!errors.Any())
            {
               // The steps run in the order queued: for each day the normal time and then the
               // intervals, followed by the timeout reaction, the warnings, the cross rules and
               // the policy.
               action = t =>
               {
                  foreach (var a in actions)
                  {
                     a(t);
                  }
               };
            }
         }
      }

      /// <summary>
      /// Reads the intervals of day dag from index 0 up to the first missing from-key. Empty rows
      /// are skipped. A failed row adds an error key and opens that day's editor by setting its
      /// flag in postDict. Valid rows are returned in form order.
      /// </summary>
      private IEnumerable<Tuple<TimeSpan, TimeSpan>> _lesTillatteTiderDag(IDictionary<string, string> postDict, string bruker, DayOfWeek dag, List<string> errors)
      {
         var toret = new List<Tuple<TimeSpan, TimeSpan>>();

         int i = 0;
         while (postDict.ContainsKey($"tillat_tid_fra_{bruker}_{dag}_{i}"))
         {
            var fraValue = postDict[$"tillat_tid_fra_{bruker}_{dag}_{i}"];
            // A from-key without its to-key throws here, outside the try, and so ends in
            // HandleRequest's catch.
            var tilValue = postDict[$"tillat_tid_til_{bruker}_{dag}_{i}"];

            try
            {
               if (fraValue == "" || tilValue == "")
               {
                  // Tomt interval. Ignorer.
               }
               else
               {
                  var fra = _parseTimeSpan(fraValue);
                  var til = _parseTimeSpan(tilValue);
                  if (til.TotalSeconds == 0)           // 00:00 slutter på kvelden, ikke midnatt.
                  {
                     // An end of 0:00 becomes 24:00, so 8:00 to 0:00 covers the span from 8:00 to
                     // the end of the day.
                     til = til.Add(new TimeSpan(1, 0, 0, 0));
                  }

                  // Equal ends pass as an empty span; only reversed pairs such as 18:00 to 8:00
                  // are errors.
                  if (fra <= til)
                  {
                     toret.Add(Tuple.Create(fra, til));
                  }
                  else
                  {
                     errors.Add($"tillatt_tid_{bruker}_{dag}_{i}");

                     postDict[$"vis_rediger_intervaller_{bruker}_{dag}"] = "true";
                  }
               }
            }
            catch (Exception)
            {
               errors.Add($"tillatt_tid_{bruker}_{dag}_{i}");

               postDict[$"vis_rediger_intervaller_{bruker}_{dag}"] = "true";
            }

            i++;
         }

         return toret;
      }

      private TimeSpan _parseTimeSpan(string s)
      {
         // Input follows the current culture's clock: 24-hour H:mm such as 21:30, or 12-hour
         // h:mmtt such as 9:30PM, read with the invariant culture's AM and PM. Only the time of
         // day is kept, so the result is below 24 hours.
         var format = (_bruker24TimersFormat ? "H:mm" : "h:mmtt");
         return DateTime.ParseExact(s, format, CultureInfo.InvariantCulture).TimeOfDay;
      }

      /// <summary>
      /// Appends an empty row at the next free index for the day. Empty rows are ignored on save,
      /// so an unfilled row causes no error.
      /// </summary>
      private void _leggTilIntervall(IDictionary<string, string> postDict, string bruker)
      {
         var dag = _finnLeggTilIntervallDag(postDict, bruker);

         var i = postDict.Keys.Count(p => p.StartsWith(string.Format("tillat_tid_fra_{0}_{1}_", bruker, dag)));
         postDict[string.Format("tillat_tid_fra_{0}_{1}_{2}", bruker, dag, i)] = "";
         postDict[string.Format("tillat_tid_til_{0}_{1}_{2}", bruker, dag, i)] = "";
      }

      private string _finnLeggTilIntervallDag(IDictionary<string, string> postDict, string bruker)
      {
         // First throws if no add key names this user, which ends in HandleRequest's catch.
         var leggTilIntervallKey = postDict.Keys.First(k => k.StartsWith(string.Format("legg_til_intervall_{0}_", bruker)));
         // Returns what follows legg_til_intervall_{bruker}_, for example "Monday" from
         // legg_til_intervall_0_Monday.
         return leggTilIntervallKey.Substring("legg_til_intervall_".Length + bruker.Length + 1);
      }

      private void _slettIntervall(IDictionary<string, string> postDict, string bruker)
      {
         // The key has the form slett_intervall_{bruker}_{day}_{index}. Cutting off the prefix and
         // the user number with its underscore leaves, for example, "Tuesday_2".
         string prefiksStrSuffix = postDict.Keys.First(k => k.StartsWith("slett_intervall_" + bruker)).Substring("slett_intervall_".Length + bruker.Length + 1);

         var arr = prefiksStrSuffix.Split('_');

         string dag = arr[0];
         int i = int.Parse(arr[1]);

         _slettIntervall(postDict, bruker, dag, i);
      }

      private void _slettIntervall(IDictionary<string, string> postDict, string bruker, string dag, int i)
      {
         // Later rows move down one index and the last slot is removed. Deleting row 1 of rows 0,
         // 1 and 2 leaves rows 0 and 1.
         while (postDict.ContainsKey($"tillat_tid_fra_{bruker}_{dag}_{i + 1}"))
         {
            postDict[$"tillat_tid_fra_{bruker}_{dag}_{i}"] = postDict[$"tillat_tid_fra_{bruker}_{dag}_{i + 1}"];
            postDict[$"tillat_tid_til_{bruker}_{dag}_{i}"] = postDict[$"tillat_tid_til_{bruker}_{dag}_{i + 1}"];
            i++;
         }
         postDict.Remove($"tillat_tid_fra_{bruker}_{dag}_{i}");
         postDict.Remove($"tillat_tid_til_{bruker}_{dag}_{i}");
      }
         
      private Action<IMutableRegelSett> _lagKopierIntervallerAction(IDictionary<string, string> postDict, string brukernavn, string brukernr, List<string> errors)
      {
         // Intervallene for den valgte dagen tolkes fra skjemaet og legges på alle syv dager. Feil
         // i tolkingen havner i errors, og da returneres ingen handling.
         var dag = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), _finnKopierIntervallerDag(postDict, brukernr));
         var verdierSomSkalKopieres = this._lesTillatteTiderDag(postDict, brukernr, dag, errors);
         // Returning null means HandleRequest stores nothing, so the page shows the errors next to
         // the posted values.
         if (errors.Any()) return null;

         return t =>
         {
            // Enum.GetValues gives all seven days, the source day included.
            foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek)))
            {
               t.SettTillattTid(brukernavn, d, verdierSomSkalKopieres);
            }
         };
      }

      private string _finnKopierIntervallerDag(IDictionary<string, string> postDict, string bruker)
      {
         var kopierIntervallKey = postDict.Keys.First(k => k.StartsWith(string.Format("kopier_intervaller_{0}_", bruker)));
         // Returns the day name after kopier_intervaller_{bruker}_, which the caller parses as a
         // DayOfWeek name.
         return kopierIntervallKey.Substring("kopier_intervaller_".Length + bruker.Length + 1);
      }

      /// <summary>
      /// Takes the new user's name from the "text" field, or from the "selected" field when the
      /// text is empty. "__none__" yields only an error and no action.
      /// </summary>
      private void _leggTilBruker(IDictionary<string, string> postDict, out Action<IMutableRegelSett> action, out List<string> errors)
      {
         errors = new List<string>();
         action = null;

         var brukernavn = postDict["text"];
         if (brukernavn == "") { brukernavn = postDict["selected"]; }

         if (brukernavn == "__none__")
         {
            errors.Add("NoUsernameGiven");
         }
         else
         {
            action = t => t.LeggTilBruker(brukernavn);
         }

         // The user count is read before the action runs, so "b" points at the slot just past the
         // current users; HandleRequest then reads that as the selected user.
         postDict["b"] = _dbcomm.GetNonPersistableRegelSett().Brukere.Count().ToString();
      }

      private void _kopierBruker(IMutableRegelSett t, string brukerFraNr, string brukerTil)
      {
         // The source user is given by its index in the stored list and looked up when the action
         // runs.
         var brukerFra = _dbcomm.GetNonPersistableRegelSett().Brukere.ElementAt(int.Parse(brukerFraNr));
         Common.Regler.RegelsettExtensions.KopierAlleSettingerFraEnBrukerTilEnAnnen(t, brukerFra, brukerTil);
      }

      /// <summary>
      /// Carries one cross rule's error keys out of _lesKryssregel.
      /// </summary>
      class ParseException : Exception
      {
         public IEnumerable<string> Errors { get; set; }
      }
      /// <summary>
      /// Builds cross rule i from its category rows and its bonus time. Every field is checked
      /// before the throw, so all of the rule's bad fields are reported together.
      /// </summary>
      private IKryssRegel _lesKryssregel(IDictionary<string, string> postDict, string bruker, int i)
      {
         var errors = new List<string>();

         var toret = KryssRegelFactory.Create();
         
         int j = 0;
         while(postDict.ContainsKey($"kryssregel_kategori_{bruker}_{i}_{j}"))
         {
            var kategori = postDict[$"kryssregel_kategori_{bruker}_{i}_{j}"];
            var antallKryss = postDict[$"kryssregel_antallkryss_{bruker}_{i}_{j}"];
            // Counts must be whole numbers of at least 1.
            if (!int.TryParse(antallKryss, out var value) || value < 1)
            {
               errors.Add($"kryssregel_antallkryss_{bruker}_{i}_{j}");
            }
            // The value is stored even when invalid, but the throw below then discards the rule. A
            // repeated category name keeps the count from its last row.
            toret.KrevdAntallKryss[kategori] = value;
            
            j++;
         }

         var bonustid = postDict[$"kryssregel_bonustid_{bruker}_{i}"];
         if (!_tryParseTimeSpanUnlimited(bonustid, out var parsedBonustid))
         {
            errors.Add($"kryssregel_bonustid_{bruker}_{i}");
         }
         toret.BonusTidSekunder = parsedBonustid.TotalSeconds;

         if (errors.Any())
         {
            throw new ParseException { Errors = errors };
         }

         return toret;
      }

      private bool _tryParseTimeSpanUnlimited(string s, out TimeSpan span)
      {
         // This is used for parsing the bonus time, which may be non-normalized (in contrast to the normaltime).
         // Ie 1:90 is a valid representation for 2h30m.
         try
         {
            // The text before the first colon is hours and the text after it is minutes; anything
            // after a second colon is ignored, so "1:30:15" gives 1:30. Without a colon the index
            // throws, and the method returns false with a zero span.
            var hourPart = int.Parse(s.Split(':')[0]);
            var minPart = int.Parse(s.Split(':')[1]);
            
            span = new TimeSpan(hourPart, minPart, 0);
            return true;
         }
         catch (Exception)
         {
            span = new TimeSpan(0);
            return false;
         }
      }

      // ------------------------------ STRING PROCESSING --------------------

      private string _lagHtmlForm(IDictionary<string, string> postDict, string bruker, IEnumerable<string> errors)
      {
         var regelsett = _dbcomm.GetNonPersistableRegelSett();
         // When the request gave no "b", the selected user is chosen from postDict or from the
         // rule set.
         if (bruker == null) { bruker = _valgtBruker(regelsett, postDict); }

         return _lagRegelSetupForm(_dbcomm.GetNonPersistableRegelSett(), bruker, postDict, errors);
      }

      /// <summary>
      /// Falls back to the first entry of Brukere itself; _lagRegelSetupForm reads the result with
      /// int.TryParse, which gives 0 for anything that is not a number.
      /// </summary>
      private string _valgtBruker(IRegelSett regelsett, IDictionary<string, string> postDict)
      {
         // Returner postDict["b"] dersom den er valid, ellers første bruker i regelsett 
         if (postDict.ContainsKey("b"))
         {
            var brukerNrString = postDict["b"];
            // "b" er en indeks i Brukere, som ellers på siden.
            if (brukerNrString != null && regelsett.Brukere.Select((navn, nr) => nr.ToString()).Contains(brukerNrString))
            {
               return brukerNrString;
            }
         }
         return regelsett.Brukere.FirstOrDefault();
      }

      /// <summary>
      /// Text form of a warning for the template; TidIgjen comes from _sekunderToString, so 300
      /// seconds left shows as 0:05.
      /// </summary>
      public class AdvarselInfoStrings
      {
         public string TidIgjen { get; set; }
         public string AdvarselTekst { get; set; }
         public string AdvarselLyd { get; set; }

         public static AdvarselInfoStrings FromAdvarselInfo(AdvarselInfo adv)
         {
            return new AdvarselInfoStrings
            {
               TidIgjen = _sekunderToString(adv.SekunderIgjen),
               AdvarselTekst = adv.AdvarselTekst,
               AdvarselLyd = adv.AdvarselLyd
            };
         }
      }
      /// <summary>
      /// Text form of a cross rule: the count for each category and the bonus time as h:mm.
      /// </summary>
      public class KryssRegelStrings
      {
         public IDictionary<string, string> KrevdAntallKryss { get; set; }
         public string BonusTid { get; set; }

         public static KryssRegelStrings FromKryssRegel(IKryssRegel regel)
         {
            return new KryssRegelStrings
            {
               KrevdAntallKryss = regel.KrevdAntallKryss.Keys.ToDictionary(k => k, k => regel.KrevdAntallKryss[k].ToString()),
               BonusTid = _sekunderToString(regel.BonusTidSekunder)
            };
         }
      }
      /// <summary>
      /// Per-user values for the template, all held as text so that input which fails to parse can
      /// be shown back unchanged.
      /// </summary>
      public class BrukerInfo
      {
         public string Brukernavn { get; set; }
         public IDictionary<string, string> NormalTidPrDag { get; set; }
         public IDictionary<string, IEnumerable<Tuple<string, string>>> TillatteTiderPrDag { get; set; }
         public IDictionary<string, string> TillatteTiderPrDagStrings { get; set; }
         /// <summary>
         /// For each day, whether its interval editor is open.
         /// </summary>
         public IDictionary<string, bool> VisRedigerTillatteTiderPrDag { get; set; }
         public OppbruktTidReaksjon HvaSkjerVedOppbruktTid { get; set; }
         public IEnumerable<KryssRegelStrings> KryssRegler { get; set; }
         public bool BonusTidBareTilTillatteTider { get; set; }
         public IEnumerable<AdvarselInfoStrings> Advarsler { get; set; }
      }
      /// <summary>
      /// Root model for the Razor template.
      /// </summary>
      public class Modell
      {
         /// <summary>
         /// Keyed by the user's index in Brukere, the same number used in every field name.
         /// </summary>
         public Dictionary<int, BrukerInfo> Brukere { get; set; }
         public int ValgtBruker { get; set; }
         public IEnumerable<string> Ukedager { get; set; }
         public IEnumerable<string> Errors { get; set; }
         public IEnumerable<string> TilgjengeligeLyder { get; set; }
         public IEnumerable<string> AvailableUsers { get; set; }
         public bool Bruk24TimersFormat { get; set; }
      }

      /// <summary>
      /// Builds one user's view from the stored rules. All interval editors start closed. Warnings
      /// are ordered with the most time left first, so their indices in the next post follow that
      /// order.
      /// </summary>
      private BrukerInfo _lesFraDatabase(IRegelSett regelsett, string bruker)
      {
         return new BrukerInfo
         {
            Brukernavn = bruker,
            NormalTidPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => _sekunderToString(regelsett.NormaltidSekunder(bruker, d))),
            TillatteTiderPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => _lagTillatteTiderStrings(regelsett.HentTillatteTider(bruker, d))),
            TillatteTiderPrDagStrings = _alleDagerList.ToDictionary(d => d.ToString(), d => regelsett.HentTillatteTiderString(bruker, d, _timespanFormat)),
            VisRedigerTillatteTiderPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => false),
            HvaSkjerVedOppbruktTid = regelsett.HvaSkjerVedOppbruktTid(bruker),
            KryssRegler = regelsett.KryssRegler(bruker).Select(regel => KryssRegelStrings.FromKryssRegel(regel)),
            BonusTidBareTilTillatteTider = regelsett.BonusTidBareTilTillatteTider(bruker),
            Advarsler = regelsett.Advarsler(bruker).OrderByDescending(adv => adv.SekunderIgjen).Select(adv => AdvarselInfoStrings.FromAdvarselInfo(adv))
         };
      }

      /// <summary>
      /// Builds one user's view from the posted fields, keeping text as typed. A missing
      /// normal-time, summary, timeout or policy key throws KeyNotFoundException, and
      /// _lagRegelSetupForm relies on that to fall back to the stored rules.
      /// </summary>
      private BrukerInfo _lesFraDictionary(IDictionary<string, string> givenValues, string brukernavn, int brukernr)
      {
         return new BrukerInfo
         {
            Brukernavn = brukernavn,
            NormalTidPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => givenValues[$"tid_{brukernr}_{d}"]),
            TillatteTiderPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => _lesTillatteTiderFraDictionary(givenValues, brukernr.ToString(), d)),
            TillatteTiderPrDagStrings = _alleDagerList.ToDictionary(d => d.ToString(), d => givenValues[$"tillatte_tider_string_{brukernr}_{d}"]),
            VisRedigerTillatteTiderPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => givenValues.ContainsKey($"vis_rediger_intervaller_{brukernr}_{d}")),
            HvaSkjerVedOppbruktTid = _parseOnTimeout(givenValues[$"ontimeout_{brukernr}"]),
            KryssRegler = _lesKryssReglerFraDictionary(givenValues, brukernr.ToString()),
            BonusTidBareTilTillatteTider = givenValues[$"bonus_time_range_policy_{brukernr}"] == "restricted",
            Advarsler = _lesAdvarslerFraDictionary(givenValues, brukernr.ToString()),
         };
      }

      /// <summary>
      /// Returns the raw from and to text of each row, from index 0 up to the first gap, without
      /// parsing.
      /// </summary>
      private static IEnumerable<Tuple<string, string>> _lesTillatteTiderFraDictionary(IDictionary<string, string> givenValues, string bruker, DayOfWeek dag)
      {
         var toret = new List<Tuple<string, string>>();

         int i = 0;
         while (givenValues.ContainsKey($"tillat_tid_fra_{bruker}_{dag}_{i}"))
         {
            var fraString = givenValues[$"tillat_tid_fra_{bruker}_{dag}_{i}"];
            var tilString = givenValues[$"tillat_tid_til_{bruker}_{dag}_{i}"];

            toret.Add(Tuple.Create(fraString, tilString));

            i++;
         }

         return toret;
      }

      /// <summary>
      /// Maps the form's timeout value; any value other than "logout" or "lock", null included,
      /// means no reaction.
      /// </summary>
      private static OppbruktTidReaksjon _parseOnTimeout(string str)
      {
         if (str == "logout") return OppbruktTidReaksjon.LoggAv;
         if (str == "lock") return OppbruktTidReaksjon.LockSession;
         return OppbruktTidReaksjon.Ingenting;
      }

      /// <summary>
      /// Reads warnings from index 0 up to the first gap; a row missing its text or sound key
      /// throws.
      /// </summary>
      private static IEnumerable<AdvarselInfoStrings> _lesAdvarslerFraDictionary(IDictionary<string, string> givenValues, string bruker)
      {
         var toret = new List<AdvarselInfoStrings>();

         int i = 0;
         while (givenValues.ContainsKey($"advarseltid_{bruker}_{i}"))
         {
            toret.Add(new AdvarselInfoStrings
            {
               TidIgjen = givenValues[$"advarseltid_{bruker}_{i}"],
               AdvarselTekst = givenValues[$"advarseltekst_{bruker}_{i}"],
               AdvarselLyd = givenValues[$"advarsellyd_{bruker}_{i}"],
            });

            i++;
         }

         return toret;
      }

      private static IEnumerable<KryssRegelStrings> _lesKryssReglerFraDictionary(IDictionary<string, string> givenValues, string bruker)
      {
         var toret = new List<KryssRegelStrings>();

         int i = 0;
         while(givenValues.ContainsKey($"kryssregel_bonustid_{bruker}_{i}"))
         {
            toret.Add(new KryssRegelStrings
            {
               KrevdAntallKryss = _lesKategorierFraDictionary(givenValues, bruker, i),
               BonusTid = givenValues[$"kryssregel_bonustid_{bruker}_{i}"],
            });
            i++;
         }

         return toret;
      }
      /// <summary>
      /// Maps each category name to its count text; a repeated name keeps its last row.
      /// </summary>
      private static IDictionary<string, string> _lesKategorierFraDictionary(IDictionary<string, string> givenValues, string bruker, int i)
      {
         var toret = new Dictionary<string, string>();
         int j = 0;
         while (givenValues.ContainsKey($"kryssregel_kategori_{bruker}_{i}_{j}"))
         {
            toret[givenValues[$"kryssregel_kategori_{bruker}_{i}_{j}"]] = givenValues[$"kryssregel_antallkryss_{bruker}_{i}_{j}"];
            j++;
         }

         return toret;
      }

      /// <summary>
      /// Loads the embedded form template, builds one BrukerInfo per user and renders it. Each user
      /// is read from the posted fields when they are complete, or else from the stored rules.
      /// Unsaved edits therefore survive a form-only request, while a save or a first visit shows
      /// the stored values.
      /// </summary>
      private string _lagRegelSetupForm(IRegelSett regelsett, string bruker, IDictionary<string, string> givenValues, IEnumerable<string> errors)
      {
         var assembly = Assembly.GetExecutingAssembly();
         var formStream = assembly.GetManifestResourceStream("InternalCommunications.Resources.RegelSetupForm.cshtml");
         using var formReader = new StreamReader(formStream);
         var regelsetupForm = formReader.ReadToEnd();

         var brukere = new Dictionary<int, BrukerInfo>();
         int i = 0;
         foreach (var b in regelsett.Brukere)
         {
            try
            {
               // Users are numbered by position, matching the numbers in field names.
               brukere[i] = this._lesFraDictionary(givenValues, b, i);
            }
            catch (Exception)
            {
               // A missing posted key in _lesFraDictionary lands here.
               brukere[i] = this._lesFraDatabase(regelsett, b);
               // Tilstanden til editoren hentes fra nøklene for brukeren i løkken.
               brukere[i].VisRedigerTillatteTiderPrDag = _alleDagerList.ToDictionary(d => d.ToString(), d => givenValues.ContainsKey($"vis_rediger_intervaller_{i}_{d}"));
            }
            i++;
         }

         // A null or non-numeric bruker gives 0, the first user.
         int.TryParse(bruker, out var brukernr);
         
         // AvailableUsers lists local accounts that are not yet in the rule set.
         var model = new Modell
         {
            Brukere = brukere,
            ValgtBruker = brukernr,
            TilgjengeligeLyder = Lyder.TilgjengeligeLyder,
            AvailableUsers = _hentTilgjengeligeBrukere().Where(b => !regelsett.Brukere.Contains(b)),
            Ukedager = _alleDagerList.Select(d => d.ToString()),
            Errors = errors,
            Bruk24TimersFormat = _bruker24TimersFormat,
         };

         // The header template is registered with the Razor engine under the key Header.cshtml
         // before the form is compiled.
         _lastInnHeaderTemplate();

         return Engine.Razor.RunCompile(regelsetupForm, "RegelSetupForm", typeof(Modell), model);
      }

      private void _lastInnHeaderTemplate()
      {
         var assembly = Assembly.GetExecutingAssembly();
         var formStream = assembly.GetManifestResourceStream("InternalCommunications.Resources.Header.cshtml");
         using var headerReader = new StreamReader(formStream);
         var headerTemplate = headerReader.ReadToEnd();

         // The rendered output is discarded; the call only compiles the template under its key.
         Engine.Razor.RunCompile(headerTemplate, "Header.cshtml", typeof(int), 1);
      }

      /// <summary>
      /// True when the current culture's short time pattern contains H, the 24-hour specifier:
      /// HH:mm gives true and h:mm tt gives false.
      /// </summary>
      private bool _bruker24TimersFormat => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H");
      /// <summary>
      /// Display format for DateTime.ToString: the same patterns _parseTimeSpan reads, with the
      /// colon escaped.
      /// </summary>
      private string _timespanFormat => _bruker24TimersFormat ? @"H\:mm" : @"h\:mmtt";

      /// <summary>
      /// Computed once, when the type is first used, from the culture at that moment; later culture
      /// changes do not reorder the days.
      /// </summary>
      private static List<DayOfWeek> _alleDagerList = _alleDager(CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
      /// <summary>
      /// Lists the seven days starting at startDag; with Monday (1) the list runs Monday to
      /// Saturday and then wraps to Sunday (0).
      /// </summary>
      private static List<DayOfWeek> _alleDager(DayOfWeek startDag)
      {
         var order = (int)startDag;
         var toret = new List<DayOfWeek>();
         for (int i = 0; i < 7; i++)
         {
            toret.Add((DayOfWeek)order);
            order++;
            if (order > 6) { order %= 7; }
         }

         return toret;
      }

      private IEnumerable<Tuple<string, string>> _lagTillatteTiderStrings(IEnumerable<Tuple<TimeSpan, TimeSpan>> tillatteTider)
      {
         return tillatteTider.Select(tpl => Tuple.Create(_timeSpanToString(tpl.Item1), _timeSpanToString(tpl.Item2)));
      }

      private string _timeSpanToString(TimeSpan t)
      {
         // The span is added to a fixed midnight so that DateTime formatting can be used. A stored
         // end of 24:00 rolls over to the next midnight and shows as 0:00, which the 0:00 end rule
         // turns back into 24:00 when parsed.
         return (new DateTime(2015, 1, 1) + t).ToString(_timespanFormat);
      }

      /// <summary>
      /// The sign is written on its own so negative times format like positive ones: -5400 seconds
      /// gives -1:30.
      /// </summary>
      static private string _sekunderToString(double sekunder)
      {
         if(sekunder >= 0)
         {
            return _sekunderToStringPositiv(sekunder);
         }
         else
         {
            return "-" + _sekunderToStringPositiv(-sekunder);
         }
      }

      static private string _sekunderToStringPositiv(double sekunder)
      {
         TimeSpan span = TimeSpan.FromSeconds(sekunder);
         // Hours are total hours, not wrapped at a day, and seconds are dropped: 90000 gives
         // 25:00, and 90 gives 0:01.
         return string.Format("{0}:{1:00}", (int)span.TotalHours, span.Minutes);
      }

      /// <summary>
      /// Queries WMI for Win32_UserAccount and keeps the enabled, unlocked local accounts of SID
      /// type 1 other than HomeGroupUser$, returning their names.
      /// </summary>
      private IEnumerable<string> _hentTilgjengeligeBrukere()
      {
         ManagementObjectSearcher moSearch = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount");
         ManagementObjectCollection moCollection = moSearch.Get();

         var brukere = moCollection.Cast<ManagementObject>().Where(u =>
            (bool)u["LocalAccount"] && // true for user accounts, false for service accounts 
            !(bool)u["Disabled"] && // is the account currently disabled?
            !(bool)u["Lockout"] && // it's also possible for an account to be locked out
            int.Parse(u["SIDType"].ToString()) == 1 && // SidTypes for local user accounts 
            u["Name"].ToString() != "HomeGroupUser$");
         // ToList runs the query and the filter here, once.
         return brukere.Select(m => m["Name"].ToString()).ToList();
      }
   }
}
