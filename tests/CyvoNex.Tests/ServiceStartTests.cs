/*
 * Starts a TestService on a fresh settings folder, waits for its channel to open and checks the
 * log for the preference value and the timer thread message, then halts it and checks that the
 * channel closed and the stop message was logged.
 */
using Xunit;

namespace CyvoNex.Tests
{
    public class ServiceStartTests
    {
        // OnStart takes the settings, starts the timers and opens the channel; OnStop closes it
        [Fact]
        public void StartTakesTheSettingsOpensTheChannelAndStopClosesIt()
        {
            TestService service = new TestService();
            string program = TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "AppName string JobOneApp");
            // The log is shared by the whole run, so the mark keeps the searches to what was
            // written after this point.
            int mark = TestEnvironment.Log.Length;

            service.Start(program);
            try
            {
                Assert.True(TestEnvironment.WaitFor(() => service.IsPipeActivated));
                string log = TestEnvironment.Log.Substring(mark);
                Assert.Contains("Value from Pref: AppName - JobOneApp", log);
                Assert.Contains("Calling Device Event Time Thread", log);
            }
            finally
            {
                // Halting in finally closes the channel even when an assertion fails, so later
                // tests don't meet it still open.
                service.Halt();
            }

            Assert.False(service.IsPipeActivated);
            Assert.Contains("Exiting OnStop method in Service.", TestEnvironment.Log.Substring(mark));
        }
    }
}
