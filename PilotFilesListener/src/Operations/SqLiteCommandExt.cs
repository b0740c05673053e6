/*
 * Expands a {name} placeholder in a command's text into a comma-separated list of numbered
 * parameters, one per value, and adds those parameters to the command. The optional type and size
 * go on every parameter, and the created parameters are returned.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    public static class SqLiteCommandExt
    {
        public static SQLiteParameter[] AddArrayParameters<T>(this SQLiteCommand cmd,
                                                             string paramNameRoot, IEnumerable<T> values,
                                                             DbType? dbType = null, int? size = null)
        {
            var parameters = new List<SQLiteParameter>();
            var parameterNames = new List<string>();
            var paramNbr = 1;

            foreach (var value in values)
            {
                // Numbering starts at 1, so root "status" with three values yields
                // @status1,@status2,@status3.
                var paramName = string.Format("@{0}{1}", paramNameRoot, paramNbr++);
                parameterNames.Add(paramName);

                var parameter = new SQLiteParameter(paramName, value);

                if (dbType.HasValue)
                    parameter.DbType = dbType.Value;

                if (size.HasValue)
                    parameter.Size = size.Value;

                cmd.Parameters.Add(parameter);
                parameters.Add(parameter);
            }

            // A second call on the same command finds no placeholder left and only adds more
            // parameters.
            cmd.CommandText = cmd.CommandText.Replace("{" + paramNameRoot + "}", string.Join(",", parameterNames));

            return parameters.ToArray();
        }
    }
}
