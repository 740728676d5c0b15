/*
 * Turns a list of petitions into PostgreSQL work and collects one response per petition. Execute
 * walks the petitions in order, opens a fresh connection for each from the named connection
 * string, and hands it to Petition.Execute, which picks by type: 0 or 4 run a .sql script file
 * with named parameters, 1 builds an INSERT (filling GetNextId items first), and 2 builds an
 * UPDATE from a text condition. Table and column names must pass Name, and values are bound as
 * parameters. A failing petition is caught and recorded, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace domain.client.Helper
{
    public class ClientRequest
    {
        /// <summary>
        /// Name of an entry under connectionStrings in the application configuration; empty or null
        /// falls back to SRVSQL.
        /// </summary>
        public string connectTo = "";
        public List<Petition> petitions = new List<Petition>();
        /// <summary>
        /// Collects the error of every failed petition and is never cleared here; callers such as
        /// ExecuteOrThrow test its count after Execute.
        /// </summary>
        public List<ClientResponse.ErrorClientResponse> errores = new List<ClientResponse.ErrorClientResponse>();

        /// <summary>
        /// Data contract deserialization skips field initializers, so this callback recreates the
        /// lists before incoming data fills them.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            petitions = new List<Petition>();
            errores = new List<ClientResponse.ErrorClientResponse>();
        }

        public List<ClientResponse> Execute()
        {
            List<ClientResponse> responses = new List<ClientResponse>();
            string connection = string.IsNullOrEmpty(connectTo) ? "SRVSQL" : connectTo;
            foreach (Petition petition in petitions)
            {
                // The response shares the petition's items list, so ids that GetNextId writes into
                // it come back to the caller.
                ClientResponse response = new ClientResponse { items = petition.items };
                try
                {
                    // Each petition gets its own connection, opened and disposed here; an unknown
                    // connection name makes the lookup fail, and that is caught like any other
                    // error.
                    using (NpgsqlConnection db = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[connection].ConnectionString))
                    {
                        db.Open();
                        petition.Execute(db, response);
                    }
                }
                catch (Exception ex)
                {
                    // number is the failing petition's index, since responses holds one entry per
                    // earlier petition; origin is the table for inserts and updates, or the script
                    // name for queries.
                    ClientResponse.ErrorClientResponse error = new ClientResponse.ErrorClientResponse
                    {
                        token = Guid.NewGuid().ToString(),
                        number = responses.Count,
                        type = ex.GetType().Name,
                        origin = petition.table ?? Convert.ToString(petition.Value("script")),
                        message = ex.Message
                    };
                    response.errors.Add(error);
                    errores.Add(error);
                }
                // The response is added even on failure, so the result has one entry per petition,
                // in order.
                responses.Add(response);
            }
            return responses;
        }

        public class Petition
        {
            /// <summary>
            /// 0 and 4 query a script, 1 inserts and 2 updates; any other value does nothing and
            /// leaves rowsCount at 0.
            /// </summary>
            public int type;
            public string table;
            /// <summary>
            /// Used only by type 2: equality tests joined with and, as in ID = 5 or NAME =
            /// 'O''Brien' and CODE = 3.
            /// </summary>
            public string condition;
            public List<ItemPetition> items = new List<ItemPetition>();
            public List<ItemFilter> filters = new List<ItemFilter>();

            [OnDeserializing]
            private void OnDeserializing(StreamingContext context)
            {
                items = new List<ItemPetition>();
                filters = new List<ItemFilter>();
            }

            public void add_item(string name, object value, string type)
            {
                items.Add(new ItemPetition { name = name, value = value, type = type });
            }

            /// <summary>
            /// Returns the value of the first item with exactly that name, or null when none
            /// matches.
            /// </summary>
            internal object Value(string name)
            {
                return items.FirstOrDefault(i => i.name == name)?.value;
            }

            internal void Execute(NpgsqlConnection db, ClientResponse response)
            {
                switch (type)
                {
                    case 0:
                    case 4:
                        Query(db, response);
                        break;
                    case 1:
                        // GetNextId values are computed before the INSERT text is built, so the
                        // generated number is inserted with the other items.
                        foreach (ItemPetition item in items.Where(i => i.action?.name == "GetNextId"))
                        {
                            item.value = NextId(db, item);
                        }
                        // Columns and placeholders follow item order: items A, B give INSERT INTO
                        // T (A, B) VALUES (@p0, @p1), and Command binds p0 and p1 to the same
                        // items; rowsCount is the affected row count.
                        response.rowsCount = Command(db, $"INSERT INTO {Name(table)} ({string.Join(", ", items.Select(i => Name(i.name)))}) VALUES ({string.Join(", ", items.Select((i, n) => "@p" + n))})", items).ExecuteNonQuery();
                        break;
                    case 2:
                        // Each and-separated piece is matched as name = value, with optional
                        // single quotes stripped and doubled quotes unescaped, so ID = 5 yields
                        // key ID with the string "5". An empty or unmatched piece gives an empty
                        // name, which Name rejects.
                        List<ItemPetition> keys = Regex.Split(condition ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Select(c => Regex.Match(c, @"^\s*(\w+)\s*=\s*'?(.*?)'?\s*$"))
                            .Select(m => new ItemPetition { name = m.Groups[1].Value, value = m.Groups[2].Value.Replace("''", "'") }).ToList();
                        // Key placeholders are numbered after the SET ones: one item plus
                        // condition ID = 5 gives SET COL = @p0 WHERE ID = @p1, with parameters
                        // bound from the items followed by the keys.
                        response.rowsCount = Command(db, $"UPDATE {Name(table)} SET {string.Join(", ", items.Select((i, n) => $"{Name(i.name)} = @p{n}"))} WHERE {string.Join(" AND ", keys.Select((k, n) => $"{Name(k.name)} = @p{items.Count + n}"))}", items.Concat(keys).ToList()).ExecuteNonQuery();
                        break;
                }
            }

            private void Query(NpgsqlConnection db, ClientResponse response)
            {
                // The script item names App_Data/scripts/<name>.sql under the application base
                // directory; a missing file throws and is reported as this petition's error.
                string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "scripts", Value("script") + ".sql"));
                NpgsqlCommand command = new NpgsqlCommand(text, db);
                // Only items whose @name appears in the script as a whole word, ignoring case,
                // become parameters, so extra items do no harm and the script item is never bound.
                foreach (ItemPetition item in items.Where(i => i.name != "script" && Regex.IsMatch(text, "@" + Regex.Escape(i.name) + @"\b", RegexOptions.IgnoreCase)))
                {
                    command.Parameters.Add(Parameter(item.name, item.value));
                }
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        // Result sets without columns are skipped, and each set with columns
                        // replaces rows, so rows ends up holding the last such set, or the initial
                        // empty list if there is none.
                        if (reader.FieldCount == 0) continue;
                        response.rows = new List<Dictionary<string, object>>();
                        while (reader.Read())
                        {
                            // Keys ignore case, so callers can read CONTENIDO or contenido; a
                            // repeated column name keeps the later value.
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            response.rows.Add(row);
                        }
                    } while (reader.NextResult());
                }
                // Counted before filtering, so rowsCount is the unfiltered total.
                response.rowsCount = response.rows.Count;
                foreach (ItemFilter filter in filters ?? new List<ItemFilter>())
                {
                    // Filters combine with AND: a row stays only if it has the column and that
                    // column's text contains the filter value, ignoring case; a null value keeps
                    // every row that has the column.
                    response.rows = response.rows.Where(r => r.TryGetValue(filter.column, out object v) && Convert.ToString(v).IndexOf(filter.value ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                }
            }

            private object NextId(NpgsqlConnection db, ItemPetition item)
            {
                // The optional columns arg lists grouping columns, e.g. "C_EMPRESA,ID_PROCESO";
                // blank entries are dropped and names trimmed.
                string[] columns = Convert.ToString(item.action.args?.FirstOrDefault(a => a.name == "columns")?.value ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
                // Each grouping column must be another item of this petition, or First throws;
                // their values become the WHERE parameters.
                List<ItemPetition> group = columns.Select(c => items.First(i => i.name == c)).ToList();
                string where = columns.Length == 0 ? "" : " WHERE " + string.Join(" AND ", group.Select((g, n) => $"{Name(g.name)} = @p{n}"));
                // Returns one more than the current maximum within the group, or 1 when the group
                // is empty: with ITEM values 1, 2, 3 it returns 4.
                return Command(db, $"SELECT COALESCE(MAX({Name(item.name)}), 0) + 1 FROM {Name(table)}{where}", group).ExecuteScalar();
            }

            private static string Name(string name)
            {
                // Accepts an identifier or schema.identifier made of letters, digits and
                // underscores and not starting with a digit, e.g. balance.integracion_detalle;
                // anything else throws ArgumentException.
                return Regex.IsMatch(name ?? "", @"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)?\z") ? name : throw new ArgumentException($"Nombre no válido: {name}");
            }

            private static NpgsqlCommand Command(NpgsqlConnection db, string sql, List<ItemPetition> values)
            {
                NpgsqlCommand command = new NpgsqlCommand(sql, db);
                // Parameter names p0, p1 and so on match the @pN placeholders by position in
                // values.
                for (int n = 0; n < values.Count; n++)
                {
                    command.Parameters.Add(Parameter("p" + n, values[n].value));
                }
                return command;
            }

            private static NpgsqlParameter Parameter(string name, object value)
            {
                // Null becomes DBNull.Value, so the parameter sends SQL NULL.
                NpgsqlParameter parameter = new NpgsqlParameter(name, value ?? DBNull.Value);
                if (value is string)
                {
                    // Strings are sent with an unknown type, so PostgreSQL infers the type from
                    // context and a condition value parsed as text can still compare with a
                    // numeric column.
                    parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                }
                return parameter;
            }

            public class ItemPetition
            {
                public string name;
                public object value;
                public string type;
                /// <summary>
                /// When the action's name is GetNextId, an insert fills this item's value through
                /// NextId.
                /// </summary>
                public ItemAction action;
            }

            /// <summary>
            /// args holds named settings for the action; NextId reads only the one named columns.
            /// </summary>
            public class ItemAction
            {
                public string name;
                public List<ItemPetition> args;
            }

            public class ItemFilter
            {
                public string column;
                public string value;
            }

            public class GridConfig
            {
                public List<ItemPetition> items;
                public List<ItemFilter> filters;
            }

            public class DocumentoDynamicConfig
            {
                public List<Query> querys;
                public string formato;
                public string nombre_documento;
                public string papel;
                public string empresa;
                public string impresora;
                public int copias;

                public class Query
                {
                    public string name;
                    public List<ItemPetition> args;
                }
            }
        }
    }
}
