/*
 * Holds static settings for file storage and turns sensitive codes into prefixed, encrypted
 * identifiers. It hashes the code with Pack.MD5, encrypts the result with a lazily created
 * Crypto3DES built from Key8, then prefixes the type.
 */
using System;
using System.IO;

using Utils;

namespace RENVITOR
{
  public static class FilesStorage
  {
    private static String Key8 = "PLACEHLD";
    private static String Key16 = "PLACEHOLDER16KEY";
    private static String Key32 = "PLACEHOLDER32KEYPLACEHOLDER32KEY";

    private static Crypto3DES crypt_ = null;

    public static Crypto3DES Crypt
    {
      get
      {
        // Created on first access and reused afterwards.
        if (crypt_ == null)
          crypt_ = new Crypto3DES(Key8);

        return crypt_;
      }
    }

    /// <summary>
    /// Null until assigned.
    /// </summary>
    public static String Path = null;
    
    public enum CodeTypes
    {
        Medicaid = 0,
        SSN
    }

    private static String EncodeCode(String code)
    {
        return Crypt.Encrypt3DES ( Pack.MD5(code) );
    }

    /// <summary>
    /// Returns "MC" or "SSN" followed by the encoded value; for example, a Medicaid code gives "MC"
    /// plus the encrypted hash. An integer cast to a value outside the two members throws.
    /// </summary>
    public static String Code(CodeTypes type, String code)
    {
        String ret = EncodeCode(code);

        switch ( type )
        {
            case CodeTypes.Medicaid:
                 ret = "MC" + ret;
                 break;

            case CodeTypes.SSN:
                 ret = "SSN" + ret;
                 break;

            default:
                 throw new Exception("Unknown type of code");
        }

        return ret;
    }

    public enum Types
    {
        Attachment = 1,
        AttachmentPackage = 2,
    }

    public enum Statuses
    {
        Unknowne = 0,
        Available = 1,
        Requested = 2,
        Uploaded = 3,
    }

    public enum Storages
    {
        None = 0,
        TELBELIA = 1,
        LANVONIX = 2,
        GStation = 3,
    }

    /// <summary>
    /// Starts as None.
    /// </summary>
    public static Storages Storage = Storages.None;
  }
}
