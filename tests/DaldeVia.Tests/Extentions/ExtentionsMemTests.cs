/*
 * Checks that ExtentionsMem.LoadAssembly finds exactly one model in this test assembly, the
 * TestPlugin carrying the Extention attribute, and files it under its type string.
 */
using DaldeVia.Extentions;
using Xunit;

namespace DaldeVia.Tests.Extentions
{
    [Extention("DaldeVia.Tests.Type", "DaldeVia.Tests.Plugin")]
    public class TestPlugin : DefaultExtention
    {
    }

    public class ExtentionsMemTests
    {
        [Fact]
        public void MarkedModelIsFoundInAnAssembly()
        {
            ExtentionsMem mem = new ExtentionsMem();
            ExtentionModel[] loaded = mem.LoadAssembly(typeof(TestPlugin).Assembly, true);
            Assert.Single(loaded);
            Assert.IsType<TestPlugin>(loaded[0]);
            Assert.Same(loaded[0], Assert.Single(mem.getExtentions("DaldeVia.Tests.Type")).Value);
            // An unrelated type string yields an empty result.
            Assert.Empty(mem.getExtentions("Other.Type"));
        }
    }
}
