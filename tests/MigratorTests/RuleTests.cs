/*
 * Tests two migrator rules. A ProductInfo for a named release must order correctly against the
 * other releases. EnvVars must encode a path against one set of folders and expand it against
 * another.
 */
using Autodesk.AutoCAD.CustomMigrator;
using Xunit;

namespace MigratorTests
{
    public class RuleTests
    {
        [Fact]
        public void ReleasesAreOrderedByTheirDrawingFormats()
        {
            var gator = new ProductInfo { m_version = "Gator" };
            Assert.True(gator.IsBeforeJaws() && gator.IsBeforeOmega() && gator.IsBeforeXenon());
            Assert.False(gator.IsBeforeGator() || gator.IsBeforePostRio() || gator.IsBeforeRedDeer());
        }

        [Fact]
        public void PathsAreEncodedByTheLongestFolderAndExpandedForTheTarget()
        {
            var source = new EnvVars();
            source.Add("UserProfileFolder", @"C:\Users\me", true);
            source.Add("RoamableRootFolder", @"C:\Users\me\AppData\Old\", true);
            var target = new EnvVars();
            target.Add("RoamableRootFolder", @"C:\Users\me\AppData\New\", true);

            // The lowercase input still matches, and the longer RoamableRootFolder wins over
            // UserProfileFolder. Because the value ends in a backslash, no separator follows the
            // %name%.
            string encoded = source.Encode(@"c:\users\me\appdata\old\Support\a.shx");
            Assert.Equal(@"%RoamableRootFolder%Support\a.shx", encoded);
            Assert.Equal(@"C:\Users\me\AppData\New\Support\a.shx", target.Expand(encoded));
        }
    }
}
