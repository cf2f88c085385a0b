using System.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Smoke
{
    [Fact]
    public void Config() { Assert.Equal("http://127.0.0.1:8731/web/api", ConfigurationManager.AppSettings["GartaRixApiUrl"]); }
}
