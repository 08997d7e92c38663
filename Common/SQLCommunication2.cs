/*
 * Stores three objects (state, rule set and settings) as XML text in row Id=1 of a table each,
 * using connection and command factories that a subclass supplies. After its first load each
 * object is cached in an ObjektFunksjoner helper. The GetNonPersistable methods return that cache,
 * while the PerformActionOn methods load it if needed, run the caller's action on it and write the
 * whole XML back with an UPDATE. When a table has no row yet, a fresh object is created and
 * inserted. Before a load or a write, _checkIfDatabaseAndTableExist creates the database and any
 * missing table.
 */
using System;
using System.Data.Common;
using System.Text;
using Common.Bokholderi;
using Common.Regler;
using Common.Settings;

namespace Common
{
    public abstract class SQLCommunication2 : IDBCommunication2
    {
        abstract protected DbConnection CreateConnection();
        abstract protected DbCommand CreateCommand(string statement, DbConnection connection);
        abstract protected bool CheckIfDatabaseExists();
        abstract protected void CreateDatabase();
        abstract public bool CheckTableExists(string tableName);

        /// <summary>
        /// Bundles one object's XML conversion delegates, factory and table name with its cached
        /// instance; default(T), which is null for these classes, means not loaded.
        /// </summary>
        private class ObjektFunksjoner<T>
        {
            public Func<string, T> FromXML;
            public Func<T, string> ToXML;
            public Func<T> LagNyttObjekt;
            public string Tabellnavn { get; set; }

            private T _objekt = default(T);

            public T GetNonPersistableObjekt()
            {
                return _objekt;
            }

            public string GetXML()
            {
                return ToXML(_objekt);
            }

            public void SettObjektFraXML(string xml)
            {
                _objekt = FromXML(xml);
            }

            public void SettObjektTilNyttObjekt()
            {
                _objekt = LagNyttObjekt();
            }

            /// <summary>
            /// After this, the next access reads the object from its table again.
            /// </summary>
            public void ClearCache()
            {
                _objekt = default(T);
            }
        }

        /// <summary>
        /// The factory tags a new state with the local machine name.
        /// </summary>
        private readonly ObjektFunksjoner<SerializableTilstand> _tilstandFunksjoner = new ObjektFunksjoner<SerializableTilstand>
        {
            Tabellnavn = "Tilstand",
            FromXML = SerializableTilstand.FromStringXML,
            ToXML = t => t.LagString(),
            LagNyttObjekt = () => new SerializableTilstand(Environment.MachineName),
        };

        private readonly ObjektFunksjoner<SerializableRegelSett> _regelFunksjoner = new ObjektFunksjoner<SerializableRegelSett>
        {
            Tabellnavn = "Regler",
            FromXML = SerializableRegelSett.FromStringXML,
            ToXML = t => t.LagString(),
            LagNyttObjekt = () => new SerializableRegelSett(),
        };

        private readonly ObjektFunksjoner<SerializableSettings> _settingsFunksjoner = new ObjektFunksjoner<SerializableSettings>
        {
            Tabellnavn = "Settings",
            FromXML = SerializableSettings.FromStringXML,
            ToXML = s => s.LagString(),
            LagNyttObjekt = () => new SerializableSettings()
        };

        /// <summary>
        /// Must match the Tabellnavn values above, since only these names are checked and created.
        /// </summary>
        private readonly string[] _tableNames = { "Tilstand", "Regler", "Settings" };

        public void PerformActionOnTilstand(Action<IMutableTilstand> a)
        {
            _performActionOnObjekt(a, _tilstandFunksjoner);
        }
        /// <summary>
        /// Returns the cached instance itself, not a copy, so later PerformActionOnTilstand changes
        /// show up in it.
        /// </summary>
        public ITilstand GetNonPersistableTilstand()
        {
            return _getNonPersistableObjekt(_tilstandFunksjoner);
        }

        public void PerformActionOnRegelSett(Action<IMutableRegelSett> a)
        {
            _performActionOnObjekt(a, _regelFunksjoner);
        }
        public IRegelSett GetNonPersistableRegelSett()
        {
            return _getNonPersistableObjekt(_regelFunksjoner);
        }

        public void PerformActionOnSettings(Action<IMutableSettings> a)
        {
            _performActionOnObjekt(a, _settingsFunksjoner);
        }

        public ISettings GetNonPersistableSettings()
        {
            return _getNonPersistableObjekt(_settingsFunksjoner);
        }

        /// <summary>
        /// Only the settings cache can be cleared from outside; the state and rule caches are kept
        /// for the life of this object.
        /// </summary>
        public void ClearSettingsCache()
        {
            _settingsFunksjoner.ClearCache();
        }

        private T _getNonPersistableObjekt<T>(ObjektFunksjoner<T> objektFunksjoner)
        {
            T nonPersistableObjekt = objektFunksjoner.GetNonPersistableObjekt();
            // Fast path without the lock: once cached, the object is returned with no database
            // access.
            if (!Equals(nonPersistableObjekt, default(T))) 
                return nonPersistableObjekt;

            lock (_lock)
            {
                _checkIfDatabaseAndTableExist();
                using (var con = CreateConnection())
                {
                    con.Open();
                    _hentObjekt(con, objektFunksjoner);
                    con.Close();
                    return objektFunksjoner.GetNonPersistableObjekt();
                }
            }
        }

        private void _hentObjekt<T>(DbConnection con, ObjektFunksjoner<T> objektFunksjoner)
        {
            // Only the row with Id=1 is used; the table name always comes from the fixed
            // ObjektFunksjoner fields.
            string sql = "SELECT data FROM " + objektFunksjoner.Tabellnavn + " WHERE Id=1";
            using (var cmd = CreateCommand(sql, con))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    string data = reader.GetString(0);
                    objektFunksjoner.SettObjektFraXML(data);
                }
                else
                {
                    // An empty table gets a freshly created object inserted, so the first load of
                    // each table both creates and stores the defaults.
                    _lagreNyttObjekt(con, objektFunksjoner);
                }
            }
        }

        private void _lagreNyttObjekt<T>(DbConnection con, ObjektFunksjoner<T> objektFunksjoner)
        {
            objektFunksjoner.SettObjektTilNyttObjekt();
            string objektAsXML = objektFunksjoner.GetXML();
            
            // The XML is passed as a parameter, so its content needs no quoting inside the
            // statement text.
            string sql = "INSERT INTO " + objektFunksjoner.Tabellnavn + " (Id, data) VALUES ('1', @data)";
            using (var cmd = CreateCommand(sql, con))
            {
                var dataParameter = cmd.CreateParameter();
                dataParameter.ParameterName = "@data";
                dataParameter.Value = objektAsXML;
                cmd.Parameters.Add(dataParameter);
                cmd.ExecuteNonQuery();
            }
            
        }

        /// <summary>
        /// Relies on the row existing; with no row the UPDATE changes zero rows. _hentObjekt
        /// inserts one first whenever the table is empty.
        /// </summary>
        private void _oppdaterEksisterendeObjekt<T>(DbConnection con, ObjektFunksjoner<T> objektFunksjoner)
        {
            string objektAsXML = objektFunksjoner.GetXML();
            string sql = "UPDATE " + objektFunksjoner.Tabellnavn + " SET data=@data WHERE Id=1";
            using (var cmd = CreateCommand(sql, con))
            {
                var dataParameter = cmd.CreateParameter();
                dataParameter.ParameterName = "@data";
                dataParameter.Value = objektAsXML;
                cmd.Parameters.Add(dataParameter);
                cmd.ExecuteNonQuery();
            }
            
        }

        private void _performActionOnObjekt<T>(Action<T> a, ObjektFunksjoner<T> objektFunksjoner)
        {
            // The existence check runs before _lock is taken and is serialized only by _checkLock.
            _checkIfDatabaseAndTableExist();
            lock (_lock)
            {
                using (var con = CreateConnection())
                {
                    con.Open();
                    if (Equals(objektFunksjoner.GetNonPersistableObjekt(), default(T))) 
                        _hentObjekt(con, objektFunksjoner);

                    // The action changes the cached object directly; if it throws, nothing is
                    // written, but its changes remain in the cache.
                    a(objektFunksjoner.GetNonPersistableObjekt());

                    // Only the UPDATE runs inside the transaction; loading and the action happen
                    // before it starts.
                    using (var transaction = con.BeginTransaction())
                    {
                        _oppdaterEksisterendeObjekt(con, objektFunksjoner);
                        transaction.Commit();
                    }

                    con.Close();
                }
            }
        }

        /// <summary>
        /// Sørger for at databasen for denne klassen er klar for skriving og leseing under antagelse om at alle tilknyttede sql-spørringer er korrekte
        /// </summary>
        private void _checkIfDatabaseAndTableExist()
        {
            // Runs on every load and write, so each call checks every table; _checkLock keeps two
            // threads from creating the same table at once.
            lock (_checkLock)
            {
                if (!CheckIfDatabaseExists())
                {
                    CreateDatabase();
                }

                foreach (var table in _tableNames)
                {
                    if (!CheckTableExists(table))
                    {
                        _createTable(table);
                    }
                }
            }
        }

        private void _createTable(string tableName)
        {
            using (var con = CreateConnection())
            {
                con.Open();
                _createTable(con, tableName);
                con.Close();
            }
        }

        private object _lock = new object();
        private object _checkLock = new object();

        /// <summary>
        /// The columns are Id and Data; the queries write data in lower case and rely on unquoted
        /// identifiers matching without regard to case.
        /// </summary>
        private void _createTable(DbConnection con, string tabellnavn)
        {
            string sql = 
                        "CREATE TABLE " + tabellnavn + " (" +
                        "Id INT NOT NULL, " +
                        "Data TEXT NOT NULL" +
                        ")";
            using var cmd = CreateCommand(sql, con);
            cmd.ExecuteNonQuery();
        }
    }
}
