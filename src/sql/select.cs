/*
 * Reads query results into Records, one per row, keyed by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Utils;

namespace sql
{
    public static class select
    {
        public static bool LoadRecords<T>(IDbCommand cmd, List<T> records, ref String err, String[] fields) where T : Record, new()
        {
            try
            {
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T record = new T();

                        for (int i = 0; i < reader.FieldCount; i++)
                            if (fields == null || Array.IndexOf(fields, reader.GetName(i)) >= 0)
                                record[reader.GetName(i)] = reader.GetValue(i);

                        records.Add(record);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Rows read before the failure stay in records, and the caller gets the message
                // and false.
                err = e.Message;
                return false;
            }
        }
    }
}
