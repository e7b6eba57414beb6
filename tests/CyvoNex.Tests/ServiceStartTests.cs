using System;
using System.IO;
using System.Reflection;
using Com.HP.App.HPTools;
using Xunit;

namespace CyvoNex.Tests
{
    public class ServiceStartTests
    {
        // Job 1: OnStart takes the settings, starts the timers and opens the channel; OnStop closes it
        [Fact]
        public void StartTakesTheSettingsOpensTheChannelAndStopClosesIt()
        {
            TestService service = new TestService();
            string program = TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "AppName string JobOneApp");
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
                service.Halt();
            }

            Assert.False(service.IsPipeActivated);
            Assert.Contains("Exiting OnStop method in Service.", TestEnvironment.Log.Substring(mark));
        }

        // Preferences: the constructors' arguments override the file
        [Fact]
        public void ArgumentsOverrideTheSettingsFile()
        {
            string folder = TestEnvironment.NewFolder();
            TestEnvironment.WriteSettings(folder, "DebugLevel int 5");

            new Preferences(folder, false, "/defaults", "/products", "/root");

            Assert.Equal(0, Preferences.GetValue("DebugLevel"));
            Assert.Equal("/products", Preferences.GetValue("ProductsDirectory"));
            Assert.Equal("/root", Preferences.GetValue("RootDirectory"));
            Assert.Equal(false, Preferences.GetValue("EnumerateFromFile"));
            Assert.Equal(new IntPtr(-1), Preferences.GetValue("MinWorkingSet"));
            Assert.Equal(new[] { "All" }, Preferences.GetValue("DebugObjects"));
        }

        // Preferences: with none constructed (mono-service with no arguments), the file beside the program is read
        [Fact]
        public void WithoutPreferencesTheFileBesideTheProgramIsRead()
        {
            typeof(Preferences).GetField("_values", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Assert.Equal("CyvoNex", Preferences.GetValue("AppName"));
            Assert.Equal(Path.Combine(TestEnvironment.ProgramFolder, "Products"), Preferences.GetValue("ProductsDirectory"));
        }
    }
}
