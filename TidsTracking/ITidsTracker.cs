namespace TidsTracking
{
    using System;

    using Common.Bokholderi;
    using Common.Regler;

    /// <summary>
    /// Implementations act on the user last passed to ByttBruker. TrackTid does nothing while that
    /// user is null.
    /// </summary>
    public interface ITidsTracker
    {
        /// <summary>
        /// Denne skal få beskjed hver gang en ny bruker har logget in.
        /// </summary>
        void ByttBruker(string nyBruker);

        /// <summary>
        /// Denne metoden skriver ned tidsbruken basert på den gitte tilstanden og reglene.
        /// Det kan være at den utfører tiltak direkte fra reglene dersom det blir nødvendig.
        /// </summary>
        /// <param name="tidSekunder">Antall sekunder som tidsbruken har passert på siden forrige oppdatering</param>
        /// <param name="tilstand">Tilstanden på maskinen når oppdateringene sker, tilstanden blir oppdatert i koden av denne metoden</param>
        /// <param name="regler">Reglene som er gjeldende for maskinen denne tilstanden hører til på</param>
        /// <param name="logoutUser">Handlingen som blir gitt til metoden må logge ut en gitt bruker</param>
        /// <param name="lockSession">Handlingen som blir gitt til metoden må sperre en brukers økt</param>
        void TrackTid(double tidSekunder, IMutableTilstand tilstand, IRegelSett regler, Action<string> logoutUser, Action<string> lockSession);

        /// <summary>
        /// Raised on every ByttBruker call, after the new user has been stored.
        /// </summary>
        event EventHandler ByttetBruker;

        string CurrentUser { get; }
    }
}
