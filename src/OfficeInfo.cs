/*
 * Maps an office ID name to a fixed array of six strings, building the table on the first call.
 */
using System;
using System.Collections.Generic;

public class OfficeInfo
{
    /// <summary>
    /// The table is keyed by these names, so Settings("TELBELIA") succeeds while Settings("1") and
    /// Settings("Unknown") return null.
    /// </summary>
    public enum IDs
    {
        Unknown = 0,
        TELBELIA = 1,
        PSS = 2,
        LANVONIX = 3,
        CLARKSTON = 4,
        FOOD_SERVER = 5,
        GSTATION = 6,
        TELBELIA_SERVER = 7
    }
    private static Dictionary<String, String[]> settings_ = null;
    
    public static String[] Settings(String o)
    {
        if (settings_ == null)
        {
            settings_ = new Dictionary<string, string[]>();

            // Each array holds a host name, a database name, a user, a password, a comma-separated
            // name list or null, and a last name string.
            settings_[(OfficeInfo.IDs.TELBELIA).ToString()] = new string[] { "telbelia_server", "telbelia", "root", "<DB_PASSWORD>", "telbelia,personal,pss,mow", "DEVELOP" };
            settings_[(OfficeInfo.IDs.LANVONIX).ToString()] = new string[] { "lanvonix_server", "telbelia_ah", "root", "<DB_PASSWORD>", "telbelia_ah,mow_ah", "lanvonix_server" };
            settings_[(OfficeInfo.IDs.PSS).ToString()] = new string[] { "pss_server", "pss", "root", "<DB_PASSWORD>", "pss,hdm,hdm_ah", "PSS_SERVER" };
            settings_[(OfficeInfo.IDs.CLARKSTON).ToString()] = new string[] { "lanvonix_server", "telbelia_cl", "root", "<DB_PASSWORD>", "telbelia_cl", "lanvonix_server" };
            settings_[(OfficeInfo.IDs.FOOD_SERVER).ToString()] = new string[] { "food_server", "handpunch", "root", "<DB_PASSWORD>", null, "FOOD_SERVER" };
            settings_[(OfficeInfo.IDs.GSTATION).ToString()] = new string[] { "localhost", "telbelia", "root", "<DB_PASSWORD>", null, "gstation" };
            settings_[(OfficeInfo.IDs.TELBELIA_SERVER).ToString()] = new string[] { "localhost", "telbelia", "root", "<DB_PASSWORD>", null, "TELBELIA_SERVER" };
        }

        // Unknown keys return null, which UpdateScenario uses to skip a line.
        return settings_.ContainsKey(o) ? settings_[o] : null;
    }
}
