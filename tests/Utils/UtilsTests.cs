using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Seldevel.Utils;
using Utils;
using Xunit;

namespace Tests.Utils
{
    public class TimeSpanParserTests
    {
        [Fact]
        public void ParsesUnitsAndDisplaysBack()
        {
            Assert.Equal(TimeSpan.FromMinutes(10), TimeSpanParser.TimeSpanFromString("10min"));
            Assert.Equal(TimeSpan.FromHours(2.5), TimeSpanParser.TimeSpanFromString(" 2.5 h "));
            Assert.Equal(TimeSpan.FromSeconds(30), TimeSpanParser.TimeSpanFromString("30"));
            Assert.Equal("90 seconds", TimeSpan.FromSeconds(90).ToDisplayString());
            Assert.Equal("3 days", TimeSpanParser.TimeSpanToDisplay(TimeSpan.FromDays(3)));
        }

        [Fact]
        public void UnreadableTextGivesZeroAndZeroDisplaysEmpty()
        {
            Assert.Equal(TimeSpan.Zero, TimeSpanParser.TimeSpanFromString("   "));
            Assert.Equal(TimeSpan.Zero, TimeSpanParser.TimeSpanFromString("abc"));
            Assert.Equal(string.Empty, TimeSpanParser.TimeSpanToDisplay(TimeSpan.Zero));
        }
    }

    public class IpMaskTests
    {
        [Fact]
        public void ParsesAndMatchesAddresses()
        {
            var mask = IpMask.Parse("192.168.1.0/24");
            Assert.True(mask.Compare(IPAddress.Parse("192.168.1.77")));
            Assert.False(mask.Compare(IPAddress.Parse("192.168.2.1")));
            Assert.False(mask.Compare(IPAddress.Parse("::1")));
            Assert.Equal("192.168.1.0/24", mask.ToString());

            var dotted = IpMask.Parse("10.1.2.3/255.255.0.0");
            Assert.Equal("10.1.2.3/16", dotted.ToString());
            Assert.True(dotted.Compare(IPAddress.Parse("10.1.200.9")));
            Assert.True(mask.Equal(IpMask.Parse("192.168.1.0/24")));

            Assert.True(IpMask.Parse("LocalHost").Compare(IPAddress.Parse("8.8.8.8")));
            Assert.True(IpMask.Parse("10.0.0.5").Compare(IPAddress.Parse("10.0.0.5")));
            Assert.False(IpMask.Parse("10.0.0.5").Compare(IPAddress.Parse("10.0.0.6")));
            Assert.False(IpMask.Parse("fd00::5").Compare(IPAddress.Parse("fd00::6")));

            // Widened by 10.0.0.11, 10.0.0.10 keeps the bits the two share: 10.0.0.10/31.
            var widened = IpMask.Parse("10.0.0.10");
            widened.WireMask(IPAddress.Parse("10.0.0.11"));
            Assert.True(widened.Compare(IPAddress.Parse("10.0.0.11")));
            Assert.False(widened.Compare(IPAddress.Parse("10.0.0.26")));
            Assert.Equal("10.0.0.10/31", widened.ToString());
        }

        [Fact]
        public void RejectsBadInput()
        {
            Assert.Throws<ArgumentException>(() => IpMask.Parse("300.1.1.1/24"));
            Assert.Throws<ArgumentException>(() => IpMask.Parse("10.0.0.0/33"));
        }

        [Fact]
        public void EnumeratesTheWholeSubnet()
        {
            var all = IpMask.ToEnumerable(IPAddress.Parse("192.168.5.77"), 10).ToList();
            Assert.Equal(1024, all.Count);
            Assert.Equal(IPAddress.Parse("192.168.4.0"), all.First());
            Assert.Equal(IPAddress.Parse("192.168.7.255"), all.Last());

            var small = IpMask.ToEnumerable(IPAddress.Parse("10.0.0.9"), 2).ToList();
            Assert.Equal(new[] { "10.0.0.8", "10.0.0.9", "10.0.0.10", "10.0.0.11" }, small.Select(a => a.ToString()));
        }
    }

    public class DirectoryFactoryTests
    {
        [Fact]
        public void SignsAndVerifies()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(new Org.BouncyCastle.Math.BigInteger("65537"), new SecureRandom(), 1024, 25));
            var pair = generator.GenerateKeyPair();
            string privatePem = ToPem(pair), publicPem = ToPem(pair.Public);

            byte[] payload = Encoding.UTF8.GetBytes("licence bundle");
            byte[] signature = Convert.FromBase64String(DirectoryFactory.Sign(payload, privatePem));

            Assert.True(DirectoryFactory.Verify(payload, signature, publicPem));
            Assert.False(DirectoryFactory.Verify(Encoding.UTF8.GetBytes("licence bundlE"), signature, publicPem));
        }

        static string ToPem(object key)
        {
            var text = new StringWriter();
            var writer = new PemWriter(text);
            writer.WriteObject(key);
            writer.Writer.Flush();
            return text.ToString();
        }
    }

    public class ConcurrentListTests
    {
        [Fact]
        public void KeepsItemsUnderItsLock()
        {
            var list = new ConcurrentList<int>();
            var first = list.EnsureSingle(i => i == 5, () => new[] { 5 }).ToList();
            var again = list.EnsureSingle(i => i == 5, () => new[] { 6 });
            list.Add(5);
            Assert.Equal(new[] { 5 }, first);
            Assert.Equal(new[] { 5 }, again);

            list.Add(3);
            list.Add(9);
            Assert.True(list.Sort(Comparer<int>.Default));
            Assert.Equal(new[] { 3, 5, 5, 9 }, list.GetItems());
            Assert.Equal(9f, list.Max(i => i));
            list.Remove(5);
            Assert.Equal(new[] { 3, 5, 9 }, list.Where(i => i > 0));
            Assert.True(float.IsNaN(new ConcurrentList<int>().Max(i => i)));
        }
    }

    public class WorkerPoolTests
    {
        [Fact]
        public async Task RunsEveryTaskOnAtMostItsThreads()
        {
            using var pool = new ContextEventArgsStubResolver("test", 2, TimeSpan.FromSeconds(1));
            int running = 0, most = 0;
            var tasksLock = new object();
            var tasks = Enumerable.Range(0, 6).Select(n => pool.UnregisterServer(() =>
            {
                int now = Interlocked.Increment(ref running);
                lock (tasksLock) most = Math.Max(most, now);
                Thread.Sleep(50);
                Interlocked.Decrement(ref running);
                return n * n;
            })).ToList();

            Assert.Equal(new[] { 0, 1, 4, 9, 16, 25 }, await Task.WhenAll(tasks));
            Assert.InRange(most, 1, 2);
        }
    }

    public class FormattingTests
    {
        [Fact]
        public void CleansFileNames()
        {
            Assert.Equal("ab.txt", "a/b".ToValidFileName(".txt", false));
            Assert.Equal(Path.Combine("/tmp", "log.txt"), "/tmp/log.txt".ToValidFileName(".txt", true));
            Assert.Equal("a-b", FileNameExtensions.ReplaceInvalidFileNameChars("a/b"));
        }

        [Fact]
        public void FormatsByteCounts()
        {
            Assert.Equal("512.00 b", TortebexMath.FormatBytes(512));
            Assert.Equal("1.50 kb", TortebexMath.FormatBytes(1536));
            Assert.Equal("1.0 gb", TortebexMath.FormatBytes(1L << 30, 1));
            Assert.Equal("2.00 tb", TortebexMath.FormatBytes(2L << 40));
        }
    }

    public class SerializationHelperTests
    {
        [Fact]
        public void WritesAndReadsByTypeCode()
        {
            object[] values = { true, (byte)7, 'x', 1.5m, 2.25, (short)-3, 42, 1L << 40, (sbyte)-1, 0.5f, "hop", (ushort)9, 10u, 11ul };
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var value in values)
                writer.Write(value);
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            foreach (var value in values)
                Assert.Equal(value, reader.Read(value.GetTypeCode()));

            Assert.Equal(typeof(long), TypeCode.Int64.GetFormType());
            Assert.Throws<ArgumentException>(() => writer.Write((object)DateTime.Now));
        }
    }
}
