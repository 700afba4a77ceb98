// Stand-in EF6 provider for PostgreSQL over Npgsql: only what EF6 calls to create a code-first database and insert rows.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;
using Npgsql;

namespace PgEF6
{
    public class PgProviderServices : DbProviderServices
    {
        public static readonly PgProviderServices Instance = new PgProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "15";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new PgManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            // Only insert trees are translated. The query, update and delete trees that EF6 sends
            // for LINQ queries and for changed or removed entities throw NotSupportedException
            // here.
            DbInsertCommandTree insert = commandTree as DbInsertCommandTree ?? throw new NotSupportedException(commandTree.GetType().Name);
            var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
            NpgsqlCommand command = new NpgsqlCommand();
            for (int i = 0; i < clauses.Count; i++)
            {
                command.Parameters.AddWithValue("p" + i, (clauses[i].Value as DbConstantExpression)?.Value ?? DBNull.Value);
            }
            EntitySetBase table = ((DbScanExpression)insert.Target.Expression).Target;
            command.CommandText = "INSERT INTO " + Quote(table.Table ?? table.Name) +
                "(" + string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression)c.Property).Property.Name))) + ") VALUES (" +
                string.Join(", ", clauses.Select((c, i) => "@p" + i)) + ")";
            if (insert.Returning is DbNewInstanceExpression returning)
            {
                command.CommandText += " RETURNING " + string.Join(", ", returning.Arguments.Select(a => Quote(((DbPropertyExpression)a).Property.Name)));
            }
            return CreateCommandDefinition(command);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (NpgsqlConnection postgres = Open(connection, "postgres"))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", postgres))
            {
                command.Parameters.AddWithValue("name", connection.Database);
                return command.ExecuteScalar() != null;
            }
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (NpgsqlConnection postgres = Open(connection, "postgres"))
            using (NpgsqlCommand command = new NpgsqlCommand("CREATE DATABASE " + Quote(connection.Database), postgres))
            {
                command.ExecuteNonQuery();
            }
            using (NpgsqlConnection database = Open(connection, connection.Database))
            using (NpgsqlCommand command = new NpgsqlCommand(DbCreateDatabaseScript(null, storeItemCollection), database))
            {
                command.ExecuteNonQuery();
            }
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            return string.Concat(storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets.OfType<EntitySet>()).Select(set =>
                "CREATE TABLE " + Quote(set.Table ?? set.Name) + "(" + string.Join(", ", set.ElementType.Properties.Select(p =>
                    Quote(p.Name) + " " + (p.IsStoreGeneratedIdentity ? "serial" : p.TypeName) + (p.Nullable ? "" : " NOT NULL"))) +
                ", PRIMARY KEY(" + string.Join(", ", set.ElementType.KeyMembers.Select(k => Quote(k.Name))) + "));\n"));
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        // Npgsql drops the password from an opened connection's ConnectionString; a clone keeps it.
        private static NpgsqlConnection Open(DbConnection connection, string database)
        {
            var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = database };
            NpgsqlConnection clone = ((NpgsqlConnection)connection).CloneWith(builder.ConnectionString);
            clone.Open();
            return clone;
        }
    }

    public class PgManifest : DbXmlEnabledProviderManifest
    {
        private const string Types = "<ProviderManifest Namespace='PostgreSQL' xmlns='http://schemas.microsoft.com/ado/2006/04/edm/providermanifest'><Types>" +
            "<Type Name='int4' PrimitiveTypeKind='Int32' /><Type Name='text' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength />" +
            "<Unicode DefaultValue='true' /><FixedLength DefaultValue='false' /></FacetDescriptions></Type><Type Name='timestamp' PrimitiveTypeKind='DateTime'><FacetDescriptions>" +
            "<Precision /></FacetDescriptions></Type><Type Name='bytea' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength />" +
            "<FixedLength DefaultValue='false' /></FacetDescriptions></Type></Types></ProviderManifest>";

        public PgManifest() : base(XmlReader.Create(new StringReader(Types)))
        {
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            return TypeUsage.CreateDefaultTypeUsage(GetStoreTypes().Single(t => t.PrimitiveTypeKind == kind));
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            return TypeUsage.CreateDefaultTypeUsage(PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind));
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            return null;
        }
    }
}
