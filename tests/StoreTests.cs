/*
 * Xunit tests for KeyStore persistence and for Reg's serialization and comparison helpers, with
 * each test class disposing its Sandbox. Values are written through one store and read through a
 * second store on the same file. Registry values of each kind are round-tripped through Serialize
 * and Deserialize.
 */
using System;
using Microsoft.Win32;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class StoreTests : IDisposable
    {
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        [Fact]
        public void KeyStore_ValuesSurviveANewStore_AndSetOnceNeverOverwrites()
        {
            // Tabs, CR LF, a non-ASCII letter, NUL, a pipe and the word ABSENT must all come back
            // unchanged, not be mistaken for separators or a missing value.
            const string odd = "tab\there\r\nline é \0 | ABSENT";
            var a = new KeyStore("store.txt");
            a.Set("k", odd);
            a.SetOnce("once", "first");
            a.SetOnce("once", "second");
            a.Set("gone", "x");
            a.Remove("gone");

            // A second store on the same file sees only what the first one wrote.
            var b = new KeyStore("store.txt");
            Assert.Equal(odd, b.Get("k"));
            Assert.Equal("first", b.Get("once"));
            Assert.False(b.Has("gone"));
            Assert.Null(b.Get("gone"));
        }

        /// <summary>
        /// One case for each registry kind that Serialize must keep, including an empty string
        /// inside a multi-string and a pipe in an element.
        /// </summary>
        public static readonly object[][] Values =
        {
            new object[] { -1, RegistryValueKind.DWord },
            new object[] { long.MinValue, RegistryValueKind.QWord },
            new object[] { new byte[] { 0, 1, 255 }, RegistryValueKind.Binary },
            new object[] { new[] { "a", "", "b|c" }, RegistryValueKind.MultiString },
            new object[] { @"%SystemRoot%\x", RegistryValueKind.ExpandString },
        };

        [Theory, MemberData(nameof(Values))]
        public void Reg_SerializeThenDeserialize_GivesBackValueAndKind(object value, RegistryValueKind kind)
        {
            RegistryValueKind back;
            // Xunit compares arrays by their elements, so byte[] and string[] cases pass only if
            // the contents match.
            Assert.Equal(value, Reg.Deserialize(Reg.Serialize(value, kind), out back));
            Assert.Equal(kind, back);
        }

        [Fact]
        public void Reg_NullSerializesAsAbsent_AndSameComparesStringFormsIgnoringCase()
        {
            Assert.Equal("ABSENT", Reg.Serialize(null, RegistryValueKind.DWord));
            Assert.True(Reg.Same(null, null));
            Assert.False(Reg.Same(null, 0));
            Assert.False(Reg.Same("0", null));
            Assert.True(Reg.Same(1, "1"));
            Assert.True(Reg.Same("High", "high"));
            // The string forms differ, "-1" against "4294967295", so a signed DWord doesn't match
            // its unsigned reading.
            Assert.False(Reg.Same(-1, 4294967295L));
        }
    }
}
