/*
 * Runs the ConfigurationSet type through a full save, list, load and delete cycle by reflection.
 * The set's name contains a slash, which shows that the stored file name is cleaned while the set
 * keeps the name it was given. Call looks up static methods and Get looks up instance properties
 * by name on that one type, so every step depends on those member names staying as written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace SyncJob.Tests
{
    /// <summary>
    /// ObveVia's ConfigurationSet touches no WPF type, so it loads under Mono; it is internal, so
    /// it is reached by reflection.
    /// </summary>
    public class ConfigurationSetTests
    {
        private static readonly Assembly ObveVia = Assembly.Load("ObveVia");
        private static readonly Type ConfigurationSet = ObveVia.GetType("ObveVia.ConfigurationSet");

        [Fact]
        public void SetsAreSavedLoadedListedAndDeletedUnderACleanedFileName()
        {
            // Save writes into a Config folder beside the loaded assembly, so the folder is
            // created first and the .sjc file is later looked for there.
            string config = Path.Combine(Path.GetDirectoryName(ObveVia.Location), "Config");
            Directory.CreateDirectory(config);
            Assert.Equal("Work_Link", Call("ProperFilename", "Work/Link"));

            // The values read back after loading show which constructor argument ends up in which
            // property.
            object set = Activator.CreateInstance(ConfigurationSet, "Work/Link", "Calendar", true, false, "Work", true, true);
            ConfigurationSet.GetMethod("Save").Invoke(set, null);
            Assert.True(File.Exists(Path.Combine(config, "Work_Link.sjc")));
            Assert.True((bool)Call("Exists", "Work/Link"));
            Assert.Contains("Work_Link", (List<string>)Call("GetConfigurationSets"));

            object loaded = Call("LoadConfigurationSet", "Work/Link");
            Assert.Equal("Work/Link", Get(loaded, "Name"));
            Assert.Equal("Calendar", Get(loaded, "GwCalendar"));
            Assert.Equal("Work", Get(loaded, "GdCalendar"));
            Assert.Equal(new object[] { true, false, true, true }, new[] { Get(loaded, "GwMerge"), Get(loaded, "GwIncludeInvites"), Get(loaded, "GdSyncParticipants"), Get(loaded, "IsActive") });

            Call("DeleteConfigurationSet", "Work/Link");
            Assert.False((bool)Call("Exists", "Work/Link"));
            // After deletion, loading still returns an object rather than null, and its GwCalendar
            // is unset.
            Assert.Null(Get(Call("LoadConfigurationSet", "Work/Link"), "GwCalendar"));
        }

        private static object Call(string method, params object[] args)
        {
            // Null is passed as the invocation target, so only static methods work here, and an
            // overloaded name would make GetMethod throw AmbiguousMatchException.
            return ConfigurationSet.GetMethod(method).Invoke(null, args);
        }

        private static object Get(object set, string property)
        {
            return ConfigurationSet.GetProperty(property).GetValue(set);
        }
    }
}
