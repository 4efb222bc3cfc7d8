/*
 * Maps a database row onto an object whose column values live in a case-insensitive dictionary,
 * records which columns were written, and writes the object back through a Db helper. Derived
 * entities expose typed properties whose getters and setters call GetValue and SetValue, so every
 * assignment lands in _data and marks that column as modified. Save inserts every physical column
 * under a newly generated ID, or updates only the modified columns; it then calls OnAfterSave and
 * clears the modified set. SaveUpsert writes all columns under an existing ID. PrepareParams trims
 * and length-limits strings and maps null to DBNull before each write. Generate reads the schema
 * of SelectSQL and writes a partial class source file built from the same pattern.
 */
using ZalleVia.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZalleVia.Entities
{
    /// <summary>
    /// uwaga wszyskie pola muszą zaczynać się od wielkiej litery
    /// </summary>
    public abstract class DbEntity
    {
        // metody wirtualne do zaimplementowania w dziedziczących klasach
        public abstract string SelectSQL(params (string Name, object Value)[] p);
        /// <summary>
        /// Supplied by each derived class; TableName, Link and the default GeneratorName are all
        /// built from it.
        /// </summary>
        public abstract int TableId { get; }
        /// <summary>
        /// Resolved from TableId through the Consts table lookup; Save, SaveUpsert and the default
        /// GeneratorName all use this name in their SQL.
        /// </summary>
        public virtual String TableName => Consts.Tables.GetTableName(TableId);
        /// <summary>
        /// Combines TableId and Id, so it only points at a stored row once Save has assigned a
        /// positive Id.
        /// </summary>
        public string Link => $"milafen://{TableId}/{Id}";
        /// <summary>
        /// Default sequence name passed to db.GetNextID by the insert branch of Save, for example
        /// table KLIENCI gives KLIENCI_ID.
        /// </summary>
        public virtual String GeneratorName => TableName.ToUpper() + "_ID";

        /// <summary>
        /// Kept as a real property rather than in _data; a value of zero or below makes Save
        /// insert, and SaveUpsert rejects it.
        /// </summary>
        [Key]
        [Column("ID")]
        public int Id { get; set; }
        
        /// <summary>
        /// True when the name matches a public instance property (case-insensitively, through the
        /// type cache) or a key already present in _data.
        /// </summary>
        public bool HasProperty(String propertyName) => GetPropertyInfo(propertyName)!=null || _data.ContainsKey(propertyName);
        
        
        /// <summary>
        /// Keyed case-insensitively, so "NAZWA" and "Nazwa" are one entry; insert and upsert send
        /// every physical column found here, whether modified or not.
        /// </summary>
        protected Dictionary<string, object> _data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Przechowywanie zmian
        private HashSet<string> _modifiedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ta metoda pozwala sprawdzić, czy w ogóle coś się zmieniło.
        public bool HasModifiedData => _modifiedColumns.Count > 0;

        // Metoda do czyszczenia znacznika zmian (me.Edit.SetDirty(false))
        public IEnumerable<string> GetModifiedColumns() => _modifiedColumns;
        /// <summary>
        /// Save and SaveUpsert call this after writing, and the generated constructors call it
        /// after defaults are set, so those defaults do not count as edits.
        /// </summary>
        public void ResetModifiedColumns() => _modifiedColumns.Clear();

        // Rejestry reguł walidacji
        private List<(string Property, EntityRule Rule, string CustomMessage)> _validationRules
            = new List<(string Property, EntityRule Rule, string CustomMessage)>();
        /// <summary>
        /// Validate clears and refills this list on every call.
        /// </summary>
        [NotMapped]
        public List<string> ValidationErrors { get; } = new List<string>();

        /// <summary>
        /// Static and shared by all instances: one property map per concrete type, filled the first
        /// time GetPropertyInfo sees that type.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> _propCache
            = new Dictionary<Type, Dictionary<string, PropertyInfo>>();

        // Metoda do wywołania w konstruktorze klasy pochodnej
        protected void AddValidationRule(string propertyName, EntityRule rule, string customMessage = null)
        {
            // Rules run in the order they were added, and a property may have several rules, each
            // adding its own error line.
            _validationRules.Add((propertyName, rule, customMessage));
        }

        // Metoda uruchamiana ręcznie
        public virtual bool Validate()
        {
            // Cleared first so the list holds only the failures of this run.
            ValidationErrors.Clear();
            foreach (var rule in _validationRules)
            {
                // Read through the indexer, so the value comes only from _data; a missing key,
                // null or DBNull all reach the rule as null.
                var val = this[rule.Property];
                // A failed rule adds "Property: message", using the custom message when one was
                // given; for example MaxLen(5) on KOD holding "ABCDEFG" adds a line that starts
                // with "KOD: ".
                if (!rule.Rule.Check(val))
                {
                    ValidationErrors.Add($"{rule.Property}: {rule.CustomMessage ?? rule.Rule.DefaultMessage}");
                }
            }
            // True when no rule failed, which includes the case of no rules at all.
            return ValidationErrors.Count == 0;
        }

        /// <summary>
        /// A write counts as a change only when the key is new or the value differs by
        /// Object.Equals; assigning an equal value again leaves the modified set as it was.
        /// </summary>
        protected void SetValue(string name, object value)
        {
            if (!_data.TryGetValue(name, out var oldVal) || !Object.Equals(oldVal, value))
            {
                _data[name] = value;
                _modifiedColumns.Add(name); // Śledzimy zmianę w tym obiekcie
            }
        }

        /// <summary>
        /// Null and DBNull become default(T), except for strings, which become an empty string. Any
        /// other value is cast directly, so the stored runtime type must match T: a boxed long read
        /// as int throws InvalidCastException.
        /// </summary>
        protected T GetValue<T>(string name)
        {
            if (_data.TryGetValue(name, out var val))
            {
                if (val == null || val == DBNull.Value)
                {
                    if (typeof(T) == typeof(string))
                        return (T)(object)string.Empty;
                    return default(T);
                }
                return (T)val;
            }

            // Jeśli kolumny nie ma w ogóle w słowniku (oszczędny SELECT),
            // dla stringów wymuszamy pusty string zamiast null, żeby nie wysypało NullReferenceException w UI
            if (typeof(T) == typeof(string))
                return (T)(object)string.Empty;
            // A column that was never loaded or set reads the same way as a null one.
            return default(T);
        }

        // --- Dynamiczny Indekser ---
        public object this[string propertyName]
        {
            // Reads with T = object, so a missing or null value comes back as null, never as an
            // empty string.
            get => GetValue<object>(propertyName);
            // Routed through SetValue so indexer writes are tracked for the update path.
            set => SetValue(propertyName, value);
        }

        /// <summary>
        /// Uses the caller's transaction when given and leaves commit and rollback to the caller;
        /// otherwise it opens its own transaction and commits, rolls back and disposes it here. On
        /// failure the modified set is kept, so a retry sends the same columns.
        /// </summary>
        public void Save(Db db, IDbTransaction t = null)
        {
            // The original Id is remembered so a failed insert can put it back.
            bool isInsert = this.Id <= 0;
            int idPrzedZapisem = this.Id;
            // Jeśli transakcja została przekazana, używamy jej. Jeśli nie, tworzymy własną.
            var transaction = t ?? db.StartTransaction();

            try
            {
                if (isInsert)
                {
                    // Every key in _data that the Db accepts as a physical column is inserted,
                    // including values that were only loaded or defaulted.
                    var fieldsToSave = _data
                        .Where(kv => db.IsPhysicalColumn(this, kv.Key))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);

                    // The new ID is taken inside the same transaction and stored both in the
                    // column set and in Id, so OnAfterSave already sees the new value.
                    fieldsToSave["ID"] = this.Id = db.GetNextID(GeneratorName, transaction);

                    // PrepareParams trims and limits strings and turns nulls into DBNull.Value.
                    var finalParams = PrepareParams(fieldsToSave);

                    // Column and parameter lists come from the same key sequence, so they line up;
                    // keys NAZWA and ID give INSERT INTO T (NAZWA, ID) VALUES (@NAZWA, @ID).
                    string columns = string.Join(", ", finalParams.Keys);
                    string parameters = string.Join(", ", finalParams.Keys.Select(k => "@" + k));
                    db.ExecuteNonQuery($"INSERT INTO {TableName} ({columns}) VALUES ({parameters})", transaction, db.DbParams(finalParams));
                }
                else
                {
                    // Zbieramy tylko to, co faktycznie dotknięto w życiu klasy.
                    // Pomijamy puste pola rzucone tylko przez SELECT, co odciąża procesor i SQL Trigerry.
                    var modifiedData = GetModifiedColumns()
                        .Where(key => db.IsPhysicalColumn(this, key))
                        .ToDictionary(key => key, key => _data[key]);

                    // Only columns touched through SetValue since the last reset are sent; each
                    // such key was added to _data in the same call, so the lookup above finds it.
                    var finalParams = PrepareParams(modifiedData);
                    // With nothing modified no statement runs, but OnAfterSave still runs and the
                    // transaction is still committed.
                    if (finalParams.Count > 0)
                    {
                        finalParams["ID"] = this.Id;
                        // ID is kept as the WHERE parameter but left out of SET; a modified NAZWA
                        // gives UPDATE T SET NAZWA=@NAZWA WHERE ID = @ID.
                        string setClause = string.Join(", ", finalParams.Keys.Where(k => k != "ID").Select(k => $"{k}=@{k}"));
                        db.ExecuteNonQuery($"UPDATE {TableName} SET {setClause} WHERE ID = @ID", transaction, db.DbParams(finalParams));
                    }
                }

                // Runs inside the same transaction before commit, so work done by a derived class
                // commits or rolls back together with the row.
                OnAfterSave(db, transaction, isInsert);

                // Czyścimy ślady po transakcji. Jeśli następnie zrobimy Save(), 
                // aktualizowane będą wyłącznie te pola, na które przepiszemy coś od nowa (jeżeli coś zmienimy).
                ResetModifiedColumns();

                // Zatwierdzamy tylko jeśli to my otworzyliśmy transakcję
                if (t == null) transaction.Commit();
            }
            catch
            {
                // A transaction passed in by the caller is not rolled back here.
                if (t == null) transaction.Rollback();
                // Restoring the old Id means a retry takes the insert path again instead of
                // updating a row that was never stored.
                if (isInsert) this.Id = idPrzedZapisem; // wiersz nie został zapisany - bez wygenerowanego ID
                throw;
            }
            finally
            {
                // Zwalniamy transakcję tylko jeśli sami ją stworzyliśmy
                if (t == null) transaction.Dispose();
            }
        }

        // dzięki dużemu "UPDATE OR INSER MATCHING (ID)"
        public void SaveUpsert(Db db, IDbTransaction t)
        {
            // The upsert matches on ID, so a real ID must already be set.
            if (this.Id <= 0)
                throw new InvalidOperationException($"{TableName}: SaveUpsert wymaga podanego ID.");

            // Like the insert branch, this sends every physical column, not only the modified
            // ones.
            var fieldsToSave = _data
                        .Where(kv => db.IsPhysicalColumn(this, kv.Key))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);

            fieldsToSave["ID"] = this.Id;

            var finalParams = PrepareParams(fieldsToSave);

            string columns = string.Join(", ", finalParams.Keys);
            string parameters = string.Join(", ", finalParams.Keys.Select(k => "@" + k));
            // UPDATE OR INSERT ... MATCHING (ID) updates the row with this ID, or inserts it when
            // no such row exists. It runs in the caller's transaction, with no commit and no
            // OnAfterSave call.
            db.ExecuteNonQuery(
                $"UPDATE OR INSERT INTO {TableName} ({columns}) VALUES ({parameters}) MATCHING (ID)", 
                t, 
                db.DbParams(finalParams)
            );
            // Reached only when the statement succeeds; after an exception the modified set stays
            // as it was.
            ResetModifiedColumns();
        }
       

        /// <summary>
        /// Builds the parameter values for a write. Strings are trimmed and cut to their
        /// [MaxLength], and nulls become DBNull; other values pass through unchanged.
        /// </summary>
        private Dictionary<string, object> PrepareParams(Dictionary<string, object> targetData)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in targetData)
            {
                object val = kvp.Value;

                // Obsługa Stringów
                if (val is string str)
                {
                    // Pobranie metadanych atrybutu [MaxLength] z property klasy
                    var prop = GetPropertyInfo(kvp.Key);
                    // Trimmed before the length check, so surrounding spaces never use up the
                    // limit.
                    str = str.Trim();
                    // The limit comes from the [MaxLength] attribute on the property of the same
                    // name; with no such property or attribute, the string is only trimmed.
                    var maxAttr = prop?.GetCustomAttribute<MaxLengthAttribute>();

                    if (maxAttr != null && maxAttr.Length > 0)
                    {
                        // Używamy metody TruncateByBytes, żeby nie ukroić w połowie znaku polskiego (UTF-8 vs CP1250)
                        str = TruncateByBytes(str, maxAttr.Length);
                    }
                    val = str;
                }

                // The result dictionary is case-insensitive, so keys that differ only by case
                // collapse into a single parameter.
                result[kvp.Key] = val ?? DBNull.Value; // Zapewniamy poprawne wysłanie nulla do bazy
            }

            return result;
        }

        /// <summary>
        /// Looks up a public instance property of the concrete type by name, ignoring case; null
        /// when none matches.
        /// </summary>
        private PropertyInfo GetPropertyInfo(string name)
        {
            var type = this.GetType();
            if (!_propCache.TryGetValue(type, out var mapped))
            {
                mapped = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                             .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
                _propCache[type] = mapped;
            }
            return mapped.TryGetValue(name, out var prop) ? prop : null;
        }

        /// <summary>
        /// Counts bytes in code page 1250 and removes characters from the end until the string
        /// fits. For example, a 12-character string with a limit of 10 is cut to its first 10
        /// characters.
        /// </summary>
        private string TruncateByBytes(string input, int maxBytes)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var encoding = Encoding.GetEncoding(1250);
            // Strings that already fit are returned untouched.
            if (encoding.GetByteCount(input) <= maxBytes) return input;
            string cut = input;
            while (encoding.GetByteCount(cut) > maxBytes && cut.Length > 0) cut = cut.Substring(0, cut.Length - 1);
            return cut;
        }

        /// <summary>
        /// Called by Save after the insert or update, inside its transaction; SaveUpsert does not
        /// call it.
        /// </summary>
        protected virtual void OnAfterSave(Db db, IDbTransaction t, bool isInsert)
        {
            // Domyślnie pusta
        }



        // Metoda do automatycznego tworzenia nowych encji z bazy danych - GENERUJ SEBIE
        public void Generate(Db db)
        {
            // Pobranie schematu z bazy na podstawie SelectSQL
            List<DbColumnInfo> schema = db.GetSQLSchema(this.SelectSQL());
            // An empty schema means there is no column to generate from.
            if (schema == null || schema.Count == 0)
                throw new Exception("Błąd pobierania schematu.");

            // The base table of the first column names the [Table] attribute and the generated
            // GeneratorName.
            string realTableName = schema[0].BaseTableName;
            string className = this.GetType().Name;

            var sb = new StringBuilder();

            // Nagłówki przestrzeni nazw i usingów
            sb.AppendLine("using System;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.ComponentModel.DataAnnotations;");
            sb.AppendLine("using System.ComponentModel.DataAnnotations.Schema;");
            sb.AppendLine();
            sb.AppendLine("namespace ZalleVia.Entities");
            sb.AppendLine("{");
            sb.AppendLine($"    [Table(\"{realTableName}\")]");
            sb.AppendLine($"    public partial class {className} : DbEntity");
            sb.AppendLine("    {");

            // Konstruktor
            sb.AppendLine($"        public {className}()");
            sb.AppendLine("        {");
            sb.AppendLine("            InitAutoDefaultValues();");
            sb.AppendLine("            Init();");
            sb.AppendLine("            ResetModifiedColumns();");
            sb.AppendLine("        }");
            sb.AppendLine();
            sb.AppendLine($"        partial void Init();");
            sb.AppendLine();
            sb.AppendLine("        private void InitAutoDefaultValues()");
            sb.AppendLine("        {");
            // ID is skipped because DbEntity.Id already holds it.
            foreach (var col in schema.Where(i => !i.ColumnName.Equals("ID", StringComparison.OrdinalIgnoreCase)))
            {
                string cSharpDefault = db.GetCSharpDefault(col);
                if (!string.IsNullOrEmpty(cSharpDefault))
                {
                    // Defaults go straight into _data, bypassing SetValue, so they are never
                    // marked as modified.
                    sb.AppendLine($"            _data[\"{col.ColumnName}\"] = {cSharpDefault};");
                }
            }
            sb.AppendLine("        }");
            sb.AppendLine();


            // Generowanie właściwości
            sb.AppendLine($"        public override string GeneratorName => \"{realTableName.ToUpper()}_ID\";");
            sb.AppendLine();
            foreach (var col in schema.Where(i => !i.ColumnName.Equals("ID", StringComparison.OrdinalIgnoreCase)))
            {
                // nameof(propName) makes the property name the _data key; the case-insensitive
                // dictionary matches it to the column name returned by SELECT.
                string propName = Extensions.Capitalize(col.ColumnName);
                string typeName = Extensions.PrimitiveTypeName(col.DataType);

                sb.AppendLine($"        [Column(\"{col.ColumnName}\")]");

                // Logika atrybutów
                if (!col.AllowDBNull)
                    sb.AppendLine($"        [Required]");

                // [MaxLength] is emitted only for string columns under 32767, and PrepareParams
                // then cuts values to that length when saving.
                if (col.DataType == typeof(string) && col.ColumnSize < 32767)
                    sb.AppendLine($"        [MaxLength({col.ColumnSize})]");

                // WAŻNE: Zamiast IMPLEMENTACJI metody getter/setter używamy wywołań do bazowej DbEntity
                sb.AppendLine($"        public {typeName} {propName}");
                sb.AppendLine("        {");
                // Generated accessors go through GetValue and SetValue, so reads get the null
                // handling and writes are tracked.
                sb.AppendLine($"            get => GetValue<{typeName}>(nameof({propName}));");
                sb.AppendLine($"            set => SetValue(nameof({propName}), value);");
                sb.AppendLine("        }");
                sb.AppendLine();
            }

            sb.AppendLine("    }");
            sb.AppendLine("}");

            string partialDir = "D:\\Projekty\\Go.NET\\ZalleVia\\Entities\\";
            // Writes className plus ".Auto.cs" into a fixed directory, replacing any file already
            // there.
            System.IO.File.WriteAllText(System.IO.Path.Combine(partialDir, className + ".Auto.cs"), sb.ToString());
        }
    }

    /// <summary>
    /// Pairs a predicate with the message Validate uses when no custom message was given.
    /// </summary>
    public class EntityRule
    {
        public Func<object, bool> Check { get; }
        public string DefaultMessage { get; }
        public EntityRule(Func<object, bool> check, string message)
        {
            Check = check;
            DefaultMessage = message;
        }
    }
    public static class Rules
    {
        /// <summary>
        /// Compares the character count of ToString() and lets null pass; MaxLen(3) rejects the
        /// number 1234, since "1234" has 4 characters.
        /// </summary>
        public static EntityRule MaxLen(int max)
            => new EntityRule(v => v == null || v.ToString().Length <= max, $"Maksymalna długość to {max} znaków.");

        /// <summary>
        /// Null fails and strings need a non-whitespace character. Numbers must be above zero, so 0
        /// and -1 both fail. Values that Convert.ToInt64 cannot handle pass.
        /// </summary>
        public static EntityRule NotEmpty = new EntityRule(v =>
        {
            if (v == null) return false;
            if (v is string s) return !string.IsNullOrWhiteSpace(s);
            try { return Convert.ToInt64(v) > 0; } catch { return true; }
        }, "Pole wymagane.");
    }
}
