using System;
using System.IO;

using ConnectIntegrationHub.WebService.Common;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace ConnectIntegrationHub.WebService.Tests
{
    public class CommonTests
    {
        [Fact]
        public void optionSetLookupsReadTheOrgsLabels()
        {
            // The org URI is fresh on each run, so these three stringmap rows are the only ones
            // there.
            IOrganizationService organization = Host.organization("http://options" + Guid.NewGuid().ToString("N") + ".local");
            organization.create("stringmap", "objecttypecode", "account", "attributename", "industrycode", "attributevalue", 1, "value", "Accounting");
            organization.create("stringmap", "objecttypecode", "account", "attributename", "industrycode", "attributevalue", 2, "value", "Agriculture");
            // This row has the same attribute name but is on contact, so lookups for account must
            // also filter by object type.
            organization.create("stringmap", "objecttypecode", "contact", "attributename", "industrycode", "attributevalue", 3, "value", "Other");

            // The label match ignores case. A label found only on contact gives 0, and a value
            // found only on contact gives an empty string.
            Assert.Equal(2, Routines.getOptionSetValue(organization, "account", "industrycode", "agriculture"));
            Assert.Equal("Accounting", Routines.getOptionSetText(organization, "account", "industrycode", 1));
            Assert.Equal(0, Routines.getOptionSetValue(organization, "account", "industrycode", "Other"));
            Assert.Equal(String.Empty, Routines.getOptionSetText(organization, "account", "industrycode", 3));
        }

        [Fact]
        public void textHelpers()
        {
            Assert.Equal("a b c", "  a \t b\n\n c  ".cleanText());
            Assert.Equal("abc", "a1b2-c".getLetters());
            Assert.Equal("12", "a1b2-c".getNumbers());
            Assert.Equal("Hi there", "<p>Hi <b>there</b></p>".stripHTML());
            // Padding never truncates: "1234" stays as it is though it is longer than 3. "xy" is
            // repeated and cut to the 3 missing characters, which gives "xyx".
            Assert.Equal("007", "7".padToTheLeft("0", 3));
            Assert.Equal("abxyx", "ab".padToTheRight("xy", 5));
            Assert.Equal("1234", "1234".padToTheLeft("0", 3));
            // Value trims the string, and a string of only whitespace gives null.
            Assert.Equal("x", "  x ".Value());
            Assert.Null("   ".Value());
        }

        [Fact]
        public void datesAndTimesFromStrings()
        {
            DateTime expected = new DateTime(2024, 12, 31);

            // The first flag reads MMddyyyy, the second reads yyyyMMdd, and with neither flag the
            // digits are read as yyMMdd. An empty string gives null, and times are read as HHmmss.
            Assert.Equal(expected, Routines.getDateTimeFromString(true, false, "12312024"));
            Assert.Equal(expected, Routines.getDateTimeFromString(false, true, "20241231"));
            Assert.Equal(expected, Routines.getDateTimeFromString(false, false, "241231"));
            Assert.Null(Routines.getDateTimeFromString(false, false, ""));
            Assert.Equal(new TimeSpan(13, 45, 2), Routines.getTimeSpanFromString("134502"));
        }

        [Fact]
        public void extractRefusesAnEntryOutsideTheOutputFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string fileName = folder + ".zip";
            // The second entry, "../outside.txt", resolves to the temp folder itself, which sits
            // next to the output folder.
            File.WriteAllBytes(fileName, Host.zip("inside.txt", "in", "../outside.txt", "out"));

            Assert.Throws<InvalidDataException>(() => ZipFiles.extract(fileName, folder));
            // Checks that nothing was written outside the folder before the exception.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "outside.txt")));
            File.Delete(fileName);
            // Directory.Delete throws when the folder is missing, so this cleanup expects extract
            // to have created the folder before refusing the entry.
            Directory.Delete(folder, true);
        }
    }
}
