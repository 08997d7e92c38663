/*
 * Keeps one BrukerOversikt per user name and passes every query and update on to it. Updating
 * methods first create an empty entry for an unknown user. Most queries instead return zero or an
 * empty dictionary without adding one. A merge walks the other object's users, creates any that
 * are missing here, and has each local entry update itself from the matching one.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common
{
	//Klassen inneholder _all_ informasjon en server har om brukernes bruk av ulike typer tid.
	[DataContract]
	[KnownType(typeof(BrukerOversikt))]
	public class MaskinOversikt
	{
		/// <summary>
		/// Keyed by user name; as a DataMember the whole map travels when the object is serialized.
		/// </summary>
		[DataMember] private Dictionary<string, BrukerOversikt> BrukerOversikter;

		public MaskinOversikt()
		{
			BrukerOversikter = new Dictionary<string, BrukerOversikt>();
		}

		internal void OppdaterFraAnnetOversiktObjekt(MaskinOversikt annenOversikt)
		{
			foreach (string brukernavn in annenOversikt.BrukerOversikter.Keys)
			{
				_oppdaterBrukerFraAnnetOversiktObjekt(annenOversikt, brukernavn);
			}
		}

		private void _oppdaterBrukerFraAnnetOversiktObjekt(MaskinOversikt annenOversikt, string brukernavn)
		{
			// A user known only on the other side gets a fresh local entry before merging into it.
			if (!BrukerOversikter.ContainsKey(brukernavn))
				BrukerOversikter[brukernavn] = new BrukerOversikt();

			BrukerOversikter[brukernavn].OppdaterFraAnnetOversiktObject(annenOversikt.BrukerOversikter[brukernavn]);
		}

		internal void RegistrerBrukAvNormalTid(string brukernavn, double sekunder)
		{
			_sjekkOgEvtLeggTilBrukernavn(brukernavn);
			BrukerOversikter[brukernavn].RegistrerBrukAvNormalTid(sekunder);
		}

		internal void RegistrerBrukAvBonusTid(string brukernavn, double sekunder)
		{
			_sjekkOgEvtLeggTilBrukernavn(brukernavn);
			BrukerOversikter[brukernavn].RegistrerBrukAvBonusTid(sekunder);
		}

		/// <summary>
		/// Called before every write so the indexer lookup that follows cannot throw
		/// KeyNotFoundException.
		/// </summary>
		private void _sjekkOgEvtLeggTilBrukernavn(string brukernavn)
		{
			if (!BrukerOversikter.ContainsKey(brukernavn))
				BrukerOversikter[brukernavn] = new BrukerOversikt();
		}

		internal double BruktNormalTidIDag(string brukernavn)
		{
			if (BrukerOversikter.ContainsKey(brukernavn))
				return BrukerOversikter[brukernavn].BruktNormalTidIDag();
			
			return 0; // ingen informasjon om bruk av tid idag
		}

		internal double TotaltBruktBonusTid(string brukernavn)
		{
			if (BrukerOversikter.ContainsKey(brukernavn))
				return BrukerOversikter[brukernavn].TotaltBruktBonusTid();

			return 0;
		}

		/// <summary>
		/// For an unknown user this is a new empty dictionary, not null, so callers can enumerate
		/// it directly.
		/// </summary>
		internal IDictionary<string, int> AntallKryss(string brukernavn)
		{
			if (BrukerOversikter.ContainsKey(brukernavn))
				return BrukerOversikter[brukernavn].AntallKryss();

			return new Dictionary<string, int>();
		}

		internal int AntallKryss(string brukernavn, string kategori)
		{
			if (BrukerOversikter.ContainsKey(brukernavn))
				return BrukerOversikter[brukernavn].AntallKryss(kategori);

			return 0;
		}

		internal void RegistrerKryss(string brukernavn, string kategori, int antallNyeKryss)
		{
			_sjekkOgEvtLeggTilBrukernavn(brukernavn);
			BrukerOversikter[brukernavn].RegistrerKryss(kategori, antallNyeKryss);
		}

		/// <summary>
		/// Unlike the other reads, this adds an empty entry for an unknown user, so a lookup alone
		/// changes the map.
		/// </summary>
		internal IEnumerable<Ekstratid> HentEkstratid(string brukernavn)
		{
			_sjekkOgEvtLeggTilBrukernavn(brukernavn);
			return BrukerOversikter[brukernavn].HentEkstratid();
		}

		internal void LeggTilEkstratid(string brukernavn, Ekstratid et)
		{
			_sjekkOgEvtLeggTilBrukernavn(brukernavn);
			BrukerOversikter[brukernavn].LeggTilEkstratid(et);
		}

		internal double InnveksletBonusTidSekunder(string bruker)
		{
			if (BrukerOversikter.ContainsKey(bruker))
				return BrukerOversikter[bruker].InnveksletBonusTidSekunder();

			return 0d;
		}

		internal void VeksleInnKryss(string bruker, IDictionary<string, int> antallKryssSomVekslesInn, double bonusTidSomLeggesTil)
		{
			_sjekkOgEvtLeggTilBrukernavn(bruker);
			BrukerOversikter[bruker].VeksleInnKryss(antallKryssSomVekslesInn, bonusTidSomLeggesTil);
		}
	}
}
