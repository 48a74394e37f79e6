using KSLogger;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Backend.Tests.TestStart", "Backend.Tests")]

namespace Backend.Tests
{
    /// <summary>
    /// Before any test: the Web API's first start makes the installation's encryption keys (and
    /// moves stored credentials to them); the modules these tests run in this process then read
    /// them as the service does at its start.
    /// </summary>
    public class TestStart : XunitTestFramework
    {
        public TestStart(IMessageSink messageSink) : base(messageSink)
        {
            new WebApiFixture();
            KSService.ServiceHost.LoadSettings(KSLoggerFactory.getInstance().getKSLogger("Test"));
        }
    }
}
