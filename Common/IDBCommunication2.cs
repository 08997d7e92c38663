/*
 * Reaches three stores (tilstand, regelsett, settings), each through an action that receives the
 * mutable interface or a getter that returns the read-only one; settings also have a
 * cache-clearing call.
 */
using System;
using Common.Bokholderi;
using Common.Regler;
using Common.Settings;


namespace Common
{
	public interface IDBCommunication2
	{
		void PerformActionOnTilstand(Action<IMutableTilstand> action);
		ITilstand GetNonPersistableTilstand();
		
		void PerformActionOnRegelSett(Action<IMutableRegelSett> action);
		IRegelSett GetNonPersistableRegelSett();

		void PerformActionOnSettings(Action<IMutableSettings> action);
		ISettings GetNonPersistableSettings();
		void ClearSettingsCache();
	}
}
