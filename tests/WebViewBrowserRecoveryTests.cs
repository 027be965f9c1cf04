/*
 * Tests SecureStoreFiles, which keeps a key file with a .bak copy and a .deleted marker and reads
 * it through a decrypt check. Also tests BrowserRecoveryBudget, which limits browser recovery
 * attempts over time. Both take their decrypt function or their time as arguments, so the tests
 * control them.
 */
using System;
using System.IO;
using Xunit;

namespace BraroLin.Tests
{
    public class SecureStoreFilesTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        readonly string path;
        static readonly byte[] A = { 1 }, B = { 2 }, Bad = { 0xEE };

        public SecureStoreFilesTests() { Directory.CreateDirectory(dir); path = Path.Combine(dir, "key.bin"); }
        public void Dispose() { Directory.Delete(dir, true); }

        // Data starting with 0xEE does not decrypt.
        static byte[] Decrypt(byte[] data)
        {
            if (data.Length == 0 || data[0] == 0xEE) throw new InvalidDataException("bad");
            return data;
        }

        [Fact]
        public void WriteKeepsThePreviousGoodKeyAsBackup()
        {
            SecureStoreFiles.Write(path, A, true, Decrypt);
            Assert.Equal(A, File.ReadAllBytes(path + ".bak"));
            SecureStoreFiles.Write(path, B, true, Decrypt);
            Assert.Equal(B, SecureStoreFiles.Read(path, true, Decrypt));
            // The backup still holds A, the key it had before B was written.
            Assert.Equal(A, File.ReadAllBytes(path + ".bak"));
            // New data must pass Decrypt before anything is replaced. A failing write throws and
            // leaves the current key and backup as they were, with no extra file left over.
            Assert.Throws<InvalidDataException>(() => SecureStoreFiles.Write(path, Bad, true, Decrypt));
            Assert.Equal(B, File.ReadAllBytes(path));
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void UnreadablePrimaryFallsBackToTheBackupAndNothingIsDeleted()
        {
            File.WriteAllBytes(path, Bad);
            File.WriteAllBytes(path + ".bak", A);
            Assert.Equal(A, SecureStoreFiles.Read(path, true, Decrypt));
            // With the last flag false the backup is not tried, so an unreadable primary throws.
            Assert.Throws<IOException>(() => SecureStoreFiles.Read(path, false, Decrypt));
            File.WriteAllBytes(path + ".bak", Bad);
            Assert.Throws<IOException>(() => SecureStoreFiles.Read(path, true, Decrypt));
            Assert.True(File.Exists(path) && File.Exists(path + ".bak"));
            // A readable primary without a backup gets one.
            File.Delete(path + ".bak");
            File.WriteAllBytes(path, B);
            Assert.Equal(B, SecureStoreFiles.Read(path, true, Decrypt));
            Assert.Equal(B, File.ReadAllBytes(path + ".bak"));
        }

        [Fact]
        public void AnInterruptedDeleteHidesTheKeyUntilANewOneIsWritten()
        {
            SecureStoreFiles.Write(path, A, true, Decrypt);
            File.WriteAllBytes(path + ".deleted", new byte[0]);
            // The .deleted marker makes Read return null even though the key file is still there.
            Assert.Null(SecureStoreFiles.Read(path, true, Decrypt));
            SecureStoreFiles.Write(path, B, true, Decrypt);
            // The hidden key A is not treated as a good previous key, so the new key B becomes its
            // own backup and the marker is removed.
            Assert.Equal(B, File.ReadAllBytes(path + ".bak"));
            Assert.False(File.Exists(path + ".deleted"));
            SecureStoreFiles.Delete(path);
            Assert.Empty(Directory.GetFiles(dir));
            Assert.Null(SecureStoreFiles.Read(path, true, Decrypt));
        }
    }

    public class BrowserRecoveryBudgetTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TwoAttemptsUntilAMinuteOfReadyOrFiveQuietMinutes()
        {
            var budget = new BrowserRecoveryBudget();
            // Two attempts in a row are allowed, and a third is refused until the budget refills.
            Assert.True(budget.TryReserve(T0));
            Assert.True(budget.TryReserve(T0.AddSeconds(1)));
            Assert.False(budget.TryReserve(T0.AddSeconds(2)));
            // Only the first ready signal counts: the later one does not push the minute on.
            budget.MarkReady(T0.AddSeconds(3));
            budget.MarkReady(T0.AddSeconds(50));
            // At 63 s, a full minute after the ready signal at 3 s, the count resets and this
            // attempt makes it 1.
            Assert.True(budget.TryReserve(T0.AddSeconds(63)));
            Assert.Equal(1, budget.Attempts);
            Assert.True(budget.TryReserve(T0.AddSeconds(64)));
            // A refused crash still ends the ready period, so no ready minute is left at 131.
            budget.MarkReady(T0.AddSeconds(70));
            Assert.False(budget.TryReserve(T0.AddSeconds(100)));
            Assert.False(budget.TryReserve(T0.AddSeconds(131)));
            // Five minutes after the last granted attempt at 64 s the budget refills, even though
            // refused attempts came in between.
            Assert.True(budget.TryReserve(T0.AddSeconds(64 + 300)));
        }
    }
}
