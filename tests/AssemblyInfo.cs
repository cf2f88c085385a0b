using System.Web.Util;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The tests share the stand-in server's port and the files of the test's base directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("MonoWebConfig", "Tests")]

// Under Mono, System.Web's first HttpUtility.UrlEncode (GartaRixConnection posts) looks up the
// encoder in web config and swaps the configuration system: in the test AppDomain, appSettings then
// read null. Setting the encoder first keeps the test configuration. Runs before any test.
public class MonoWebConfig : XunitTestFramework
{
    public MonoWebConfig(IMessageSink sink) : base(sink) { HttpEncoder.Current = HttpEncoder.Default; }
}
