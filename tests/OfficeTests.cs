/*
 * Checks that FilesStorage.Code puts a type tag before an encoding of the code text alone, and
 * that OfficeInfo.Settings gives null for an unknown office.
 */
using System;

using RENVITOR;
using Xunit;

public class OfficeTests
{
    [Fact]
    public void CodeIsTypedAndEncodesTheCodesMd5()
    {
        String mc = FilesStorage.Code(FilesStorage.CodeTypes.Medicaid, "AB12345C");
        String ssn = FilesStorage.Code(FilesStorage.CodeTypes.SSN, "AB12345C");

        Assert.StartsWith("MC", mc);
        // The SSN prefix is three characters, and the rest equals the Medicaid code's.
        Assert.Equal(mc.Substring(2), ssn.Substring(3));
        Assert.NotEqual(mc, FilesStorage.Code(FilesStorage.CodeTypes.Medicaid, "AB12345D"));
        Assert.Throws<Exception>(() => FilesStorage.Code((FilesStorage.CodeTypes)7, "AB12345C"));
    }

    [Fact]
    public void SettingsNameTheOfficesMachineAndNoneForAnUnknownOffice()
    {
        Assert.Equal("gstation", OfficeInfo.Settings("GSTATION")[5]);
        Assert.Null(OfficeInfo.Settings("NOWHERE"));
    }
}
