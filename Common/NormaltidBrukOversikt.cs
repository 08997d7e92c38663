/*
 * Counts the seconds of normal time used on one date, and resets the total to zero the first time
 * it is touched on a later date.
 */
using System;
using System.Runtime.Serialization;


namespace Common
{
	[DataContract]
	public class NormaltidBrukOversikt
	{
		private object _lock;

		[DataMember] private DateTime Dato;
		[DataMember] private double _bruktTid;

		public NormaltidBrukOversikt()
		{
			_init();
		}

		private void _init()
		{
			_lock = new object();	
			Dato = DateTime.Now.Date;
		}

		/// <summary>
		/// DataContractSerializer skips constructors, so this recreates the unserialized lock
		/// before the stored date and total overwrite the defaults.
		/// </summary>
		[OnDeserializing]
		private void _onDeserializing(StreamingContext c)
		{
			_init();
		}

		public double BruktTid
		{
			get { _sjekkDato(); return _bruktTid; }
		}

		internal void RegistrerBrukAvTid(double sekunder)
		{
			_sjekkDato();
			lock (_lock)
			{
				_bruktTid += sekunder;
			}
		}

		private void _sjekkDato()
		{
			DateTime idag = DateTime.Now.Date;
			if (Dato.Date != idag)
			{
				lock (_lock)
				{
					Dato = idag;
					_bruktTid = 0;
				}
			}
		}

		internal void OppdaterFraAnnetOversiktObjekt(NormaltidBrukOversikt annetOversiktObjekt)
		{
			// Keeps the higher total: local 600 s and other 900 s gives 900. An outdated other
			// object reads as 0 through its own getter.
			lock (_lock)
				if (annetOversiktObjekt.BruktTid > BruktTid)
					_bruktTid = annetOversiktObjekt.BruktTid;
		}
	}
}
