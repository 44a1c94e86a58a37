/*
 * Checks the Utility helpers: NetHelper's two IPv4 address getters must agree and include
 * loopback. StructByteFunction must round-trip a marshalled struct read from a non-zero offset,
 * return default for null or empty input, and throw on an out-of-range read.
 */
using System;
using System.Runtime.InteropServices;
using Utility;
using Xunit;

// The parts use fixed ports: every test runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UtilityTests
{
    /// <summary>
    /// With default packing, short (2) plus 6 padding bytes, double (8) and an 8-byte inline ANSI
    /// string give Marshal.SizeOf 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct Sample
    {
        public short id;
        public double value;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string name;
    }

    [Fact]
    public void Ipv4AddressesOfThisMachine()
    {
        string[] addresses;
        NetHelper.GetIpv4Address(out addresses);
        Assert.Contains("127.0.0.1", addresses);
        Assert.Equal(addresses, NetHelper.GetIpv4Addresses());
    }

    [Fact]
    public void StructToBytesAndBackFromAnOffset()
    {
        int size = Marshal.SizeOf<Sample>();
        byte[] bytes = StructByteFunction.StructToByte(new Sample { id = 7, value = 2.5, name = "abc" }, size);
        // The bytes start 3 in, so reading at offset 3 tests that the offset is honoured.
        byte[] shifted = new byte[size + 3];
        Array.Copy(bytes, 0, shifted, 3, size);

        Sample back = StructByteFunction.BytesToStruct<Sample>(shifted, 3, size);

        Assert.Equal(7, back.id);
        Assert.Equal(2.5, back.value);
        Assert.Equal("abc", back.name);
    }

    [Fact]
    public void BytesToStructWithoutBytesOrOutOfRange()
    {
        // Null or empty input yields default(Sample) rather than an exception.
        Assert.Equal(default(Sample), StructByteFunction.BytesToStruct<Sample>(null, 0, 0));
        Assert.Equal(default(Sample), StructByteFunction.BytesToStruct<Sample>(new byte[0], 0, 0));
        // Reading 24 bytes from offset 2 of a 4-byte array throws a base Exception whose message
        // starts with the prefix checked.
        Exception ex = Assert.Throws<Exception>(() => StructByteFunction.BytesToStruct<Sample>(new byte[4], 2, 24));
        Assert.StartsWith("BytesToStruct Fail: ", ex.Message);
    }
}
