/*
 * Reads an encrypted scenario file and runs its lines as commands. Read decrypts "scenario.enc"
 * with FTPUtils.Key16 and Key32 (PKCS7), gunzips it, decodes UTF-8 and splits it into lines.
 * Execute treats each line as comma-separated fields, whose first field names the command. Only
 * "getfolder" is acted on, delegating to UpdatesStorage.GetFolder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Utils;

using System.IO;

using Utils.Service;
using System.Security.Cryptography;

public static class UpdateScenario
{
    static private String Path
    {
        get
        {
            // Appended directly to ExecutableDir without adding a separator.
            return App.ExecutableDir + @"scenario.enc";
        }
    }

    static public String[] Read()
    {
        // A missing file makes Read return null.
        byte[] b = File.Exists(Path)?File.ReadAllBytes(Path):null;

        if (b != null)
        {
            b = Utils.Pack.Decrypt(b, FTPUtils.Key16, FTPUtils.Key32, PaddingMode.PKCS7);
            b = Utils.Pack.GZipDecompress(b);
            String txt = System.Text.Encoding.UTF8.GetString(b);
            // Splitting on both \r and \n leaves empty entries between CRLF pairs, which Execute
            // skips.
            String[] lines = txt.Split("\n\r".ToCharArray());

            return lines;
        }

        return null;
    }

    static public void Execute(String[] lines, List<String> log)
    {
        foreach (String s in lines)
        {
            if ( s.Trim().Length == 0 )
                continue;

            // "getfolder,TELBELIA,src,dst" yields area "TELBELIA", source "src" and destin "dst".
            // Only the whole line is trimmed, so " TELBELIA" with a space would not match.
            String[] pp = s.Trim().Split(",".ToCharArray());

            if (pp.Length == 0)
                continue;

            String function = pp[0].Trim().ToLower();
            // Lines with any other command are ignored.
            switch (function)
            {
                case "getfolder":

                    { 
                        String area = pp.Length > 1 ? pp[1] : "";

                        // Inside the switch, continue moves to the next line. An unknown area or
                        // an empty source or destination skips the line.
                        if(OfficeInfo.Settings(area) == null)
                            continue;

                        String source = pp.Length > 2 ? pp[2] : "";

                        if ( source.Length == 0 )
                            continue;

                        String destin = pp.Length > 3 ? pp[3] : "";

                        if ( destin.Length == 0 )
                            continue;

                        String err = "";
                        UpdatesStorage.GetFolder(area, source, destin, ref err);

                        if ( err.Length > 0 )
                            log.Add(err);

                        // Once UpdatesStorage.Abort is set, the remaining lines are not run.
                        if ( UpdatesStorage.Abort)
                            return;
                    }
                    break;
               
            }
        }
    }

}
