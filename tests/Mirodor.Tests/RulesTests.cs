/*
 * Unit checks that need no server or windows: the folder rules of Paths, the lenient Json
 * accessors, and log rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MiveVio.Tests
{
    public class RulesTests
    {
        [Fact]
        public void UnderIsTheFolderOrInsideIt()
        {
            string d = Path.Combine(Path.GetTempPath(), "lekalo-under");
            Assert.True(Paths.Under(d, d));
            Assert.True(Paths.Under(Path.Combine(d, "A", "b.txt"), d.ToUpperInvariant()));
            // A sibling whose name shares the prefix, d + "x", is not inside d, and empty or null
            // arguments give false.
            Assert.False(Paths.Under(d + "x", d));
            Assert.False(Paths.Under("", d));
            Assert.False(Paths.Under(d, null));
        }

        [Fact]
        public void ForbiddenIsRootAndSharedFolders()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Assert.True(Paths.Forbidden(Path.GetPathRoot(Paths.AppDir)));
            // The trailing separator is trimmed, so the profile still matches, while a subfolder
            // of the profile is allowed.
            Assert.True(Paths.Forbidden(home + Path.DirectorySeparatorChar));
            Assert.False(Paths.Forbidden(Path.Combine(home, "Лекало")));
            Assert.False(Paths.Forbidden(""));
        }

        [Fact]
        public void JsonMissingKeysAndNumbers()
        {
            var o = (Dictionary<string, object>)Json.Parse("{\"status\": 429, \"ttl\": \"600\", \"n\": null, \"x\": \"abc\", \"f\": 1.5}");
            // Str gives a number as its text and gives "" for a missing key, a null value or a
            // null object.
            Assert.Equal("429", Json.Str(o, "status"));
            Assert.Equal("", Json.Str(o, "none"));
            Assert.Equal("", Json.Str(o, "n"));
            Assert.Equal("", Json.Str(null, "status"));
            // Long parses a numeric string, gives 0 for text or a missing key, and turns 1.5 into
            // 2.
            Assert.Equal(600, Json.Long(o, "ttl"));
            Assert.Equal(0, Json.Long(o, "x"));
            Assert.Equal(0, Json.Long(o, "none"));
            Assert.Equal(2, Json.Long(o, "f"));
            Assert.Null(Json.Get(o, "none"));
        }

        [Fact]
        public void LogMovesToHostLog1PastOneMegabyte()
        {
            string f = Path.Combine(Paths.Data, "host.log");
            Directory.CreateDirectory(Paths.Data);
            // The log starts 10 bytes past 1 MiB, so the next Write moves it whole to host.log.1
            // and leaves a new host.log holding only the new line, ending in CRLF.
            File.WriteAllText(f, new string('x', 1024 * 1024 + 10));
            Log.Write("после переноса");
            Assert.Equal(1024 * 1024 + 10, new FileInfo(f + ".1").Length);
            Assert.EndsWith("после переноса\r\n", File.ReadAllText(f));
            Assert.Single(File.ReadAllLines(f));
        }
    }
}
