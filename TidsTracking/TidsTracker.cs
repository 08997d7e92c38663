namespace TidsTracking
{
    using System;
    using System.Linq;

    using Common.Bokholderi;
    using Common.Hjelpefunksjoner;
    using Common.Regler;

    /// <summary>
    /// Denne skriver ned all tidsbruk og oppdaterer tilstanden med det.
    /// </summary>
    public class TidsTracker : ITidsTracker
    {
        private string _currentUser;

        /// <summary>
        /// Guards _currentUser so a user switch cannot land midway through TrackTid.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Denne skal få beskjed hver gang en ny bruker har logget in.
        /// </summary>
        public void ByttBruker(string nyBruker)
        {
            lock (_lock)
            {
                _currentUser = nyBruker;
            }

            // Raised after the lock is released, and on every call, even when the same user is
            // passed again.
            ByttetBruker?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Denne metoden skriver ned tidsbruken basert på den gitte tilstanden og reglene.
        /// Det kan være at den utfører tiltak direkte fra reglene dersom det blir nødvendig.
        /// </summary>
        /// <param name="tidSekunder">Antall sekunder som tidsbruken har passert på siden forrige oppdatering</param>
        /// <param name="tilstand">Tilstanden på maskinen når oppdateringene sker, tilstanden blir oppdatert i koden av denne metoden</param>
        /// <param name="regler">Reglene som er gjeldende for maskinen denne tilstanden hører til på</param>
        /// <param name="logoutUser">Handlingen som blir gitt til metoden må logge ut en gitt bruker</param>
        /// <param name="lockSession">Handlingen som blir gitt til metoden må sperre en brukers økt</param>
        public void TrackTid(double tidSekunder, IMutableTilstand tilstand, IRegelSett regler, Action<string> logoutUser, Action<string> lockSession)
        {
            lock (_lock)
            {
                // A null expiry date means the state never expires. Once it has expired, nothing
                // is recorded and nobody is logged out or locked.
                if (tilstand.GetUtloepsDato() != null && tilstand.GetUtloepsDato() < DateTime.Now)
                {
                    return;
                }

                if (_currentUser == null)
                {
                    return;
                }

                // Users absent from regler.Brukere are neither tracked nor restricted. Matching
                // ignores case.
                if (regler.Brukere.Any(brukernavn => brukernavn.Equals(_currentUser, StringComparison.InvariantCultureIgnoreCase)))
                {
                    string brukernavn =
                        regler.Brukere.First(
                            brukernavn => brukernavn.Equals(this._currentUser, StringComparison.InvariantCultureIgnoreCase));

                    var status = regler.GetStatus(brukernavn);
                    // Unlimited users are never tracked or restricted.
                    if (status == BrukerStatus.Unlimited)
                    {
                        return;
                    }

                    // Acts on every call regardless of remaining time. Any reaction other than
                    // LoggAv locks the session.
                    if (status == BrukerStatus.Blocked)
                    {
                        var reaksjon = regler.HvaSkjerVedOppbruktTid(brukernavn);
                        if (reaksjon == OppbruktTidReaksjon.LoggAv)
                        {
                            logoutUser(_currentUser);
                        }
                        else
                        {
                            lockSession(_currentUser);
                        }

                        return;
                    }

                    // Checked before recording, so time stops being counted once it is used up.
                    // Reactions other than LoggAv and LockSession do nothing, but recording is still
                    // skipped.
                    if (!tilstand.TillattVidereBruk(regler, brukernavn))
                    {
                        switch (regler.HvaSkjerVedOppbruktTid(brukernavn))
                        {
                            case OppbruktTidReaksjon.LoggAv:
                                logoutUser(_currentUser);
                                break;
                            case OppbruktTidReaksjon.LockSession:
                                lockSession(_currentUser);
                                break;
                        }

                        return;
                    }

                    tilstand.RegistrerTidsbruk(regler, brukernavn, tidSekunder);
                }
            }
        }

        public string CurrentUser => _currentUser;

        /// <summary>
        /// Skjer hver gang tidssporeren skifter fra en gitt bruker til en annen.
        /// </summary>
        public event EventHandler ByttetBruker;
    }
}
