// Stands in for SQL Server, which these machines don't have: an in-memory SQLite database that runs the
// project's T-SQL schema script and keeps its stored procedures.
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    public static class SqlServerStandIn
    {
        static SqlServerStandIn()
        {
            // SQLite hands a Guid column back as text, where SQL Server gives a Guid.
            SqlMapper.AddTypeHandler(new GuidTextHandler());
        }

        /// <summary>
        /// Opens a new in-memory database, runs the schema script on it (a path relative to the program's folder)
        /// and returns options of a context over its one open connection.
        /// </summary>
        public static DbContextOptions<TContext> CreateOptions<TContext>(string scriptPath) where TContext : DbContext
        {
            var connection = new ProcedureConnection();
            connection.Open();
            var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, scriptPath));
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                var procedure = Regex.Match(batch, @"^\s*CREATE\s+PROCEDURE\s+\[?(\w+)\]?.*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (procedure.Success)
                {
                    connection.Procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                }
                else if (!string.IsNullOrWhiteSpace(batch))
                {
                    connection.Execute(batch.Replace("(MAX)", "", StringComparison.OrdinalIgnoreCase));
                }
            }

            return new DbContextOptionsBuilder<TContext>().UseSqlite(connection).Options;
        }

        private class ProcedureConnection : SqliteConnection
        {
            public ProcedureConnection() : base("Data Source=:memory:")
            {
            }

            public Dictionary<string, string> Procedures { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public override SqliteCommand CreateCommand()
            {
                var command = base.CreateCommand();
                return new ProcedureCommand(Procedures) { Connection = this, Transaction = command.Transaction, CommandTimeout = command.CommandTimeout };
            }
        }

        private class ProcedureCommand : SqliteCommand
        {
            private readonly Dictionary<string, string> _procedures;

            public ProcedureCommand(Dictionary<string, string> procedures)
            {
                _procedures = procedures;
            }

            /// <summary>
            /// A stored procedure runs as the kept body of the procedure that CommandText names.
            /// </summary>
            public override CommandType CommandType
            {
                get => base.CommandType;
                set
                {
                    if (value == CommandType.StoredProcedure)
                    {
                        CommandText = _procedures[CommandText];
                    }
                    else
                    {
                        base.CommandType = value;
                    }
                }
            }
        }

        private class GuidTextHandler : SqlMapper.TypeHandler<Guid>
        {
            public override Guid Parse(object value) => value is string text ? Guid.Parse(text) : (Guid)value;

            public override void SetValue(IDbDataParameter parameter, Guid value) => parameter.Value = value;
        }
    }
}
