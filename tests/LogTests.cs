using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace BelneLin.Tests
{
    public class LogTests
    {
        public sealed class Office
        {
            public void Call() { throw new COMException("The message filter indicated that the application is busy.", unchecked((int)0x80010114)); }
        }

        [Fact]
        public void DescribeNamesTheCauseAndLeavesOutTheBinderFrames()
        {
            dynamic office = new Office();
            Exception error = Assert.Throws<COMException>(() => { office.Call(); });
            Assert.Contains("CallSite", error.StackTrace);

            string[] lines = Log.Describe(error).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("COMException: The message filter indicated that the application is busy.", lines[0]);
            Assert.Equal("  Ursache: Word oder Outlook wurde im Hintergrund unerwartet beendet.", lines[1]);
            Assert.Contains("Office.Call", lines[2]);
            Assert.All(lines, line => Assert.DoesNotContain("CallSite", line));
            Assert.All(lines, line => Assert.DoesNotContain("System.Dynamic", line));
        }

        [Fact]
        public void ARepeatedMessageIsWrittenOnceAndThenCounted()
        {
            string text = "Wiederholt " + Guid.NewGuid();
            Log.Info(text);
            Log.Info(text);
            Log.Info(text);
            Log.Warn("Danach");

            string log = File.ReadAllText(Log.FilePath);
            string tail = log.Substring(log.IndexOf(text, StringComparison.Ordinal) + text.Length);
            Assert.DoesNotContain(text, tail);
            Assert.Matches("^\r\nINFO  \\[Drossel\\] vorherige Meldung wiederholte sich 3x\r\n\\S+ \\S+ WARN  Danach\r\n$", tail);
        }

        [Fact]
        public void TheFileMovesToLogAltPast512KiB()
        {
            File.WriteAllText(Log.RotatedPath, "frühere Rotation");
            File.WriteAllText(Log.FilePath, new string('x', 512 * 1024 + 1));
            Log.Info("Nach der Rotation");

            Assert.Equal(512 * 1024 + 1, new FileInfo(Log.RotatedPath).Length);
            Assert.EndsWith("INFO  Nach der Rotation\r\n", File.ReadAllText(Log.FilePath));
            Assert.True(new FileInfo(Log.FilePath).Length < 200);
        }
    }
}
