/*
 * Keeps a Bloom filter over a file's device IDs. Build sets HashCount bits per ID, MightContain
 * tests the same bits, and WriteTo and ReadFrom carry the bit size and byte array through the
 * index. Both sides get bit positions from Hash by double hashing, so a false answer is certain
 * and a true answer may be a false positive.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Text;

namespace Selvirio.TsFile.Core;

/// <summary>
/// 设备布隆过滤器：判断设备是否可能存在于文件中。
/// 假阳性只带来少量额外解码，不影响正确性。
/// </summary>
public sealed class DeviceBloom
{
    /// <summary>
    /// Changing this or Hash would make filters already stored in files answer false for devices
    /// they contain.
    /// </summary>
    private const int HashCount = 7;

    private readonly int _bitSize;
    private readonly byte[] _bits;

    private DeviceBloom(int bitSize, byte[] bits)
    {
        _bitSize = bitSize;
        _bits = bits;
    }

    /// <summary>按设备集合构建（bit 数 = max(64, count*80)）。</summary>
    public static DeviceBloom Build(IReadOnlyList<string> deviceIds)
    {
        // 80 bits per device with a floor of 64: three devices give 240 bits in 30 bytes, and an
        // empty set gives 64 clear bits, so MightContain is false for every ID.
        var bitSize = Math.Max(64, deviceIds.Count * 80);
        var bits = new byte[(bitSize + 7) / 8];
        foreach (var deviceId in deviceIds)
        {
            var (lo, hi) = Hash(deviceId);
            for (var i = 0; i < HashCount; i++)
            {
                // Position i is (lo + i*hi) mod bitSize, computed in long so the sum cannot
                // overflow; with lo 10, hi 3 and 64 bits the positions are 10, 13, …, 28.
                var bit = (int)(((long)lo + i * (long)hi) % bitSize);
                bits[bit / 8] |= (byte)(1 << (bit % 8));
            }
        }
        return new DeviceBloom(bitSize, bits);
    }

    /// <summary>可能存在返回 true；一定不存在返回 false。</summary>
    public bool MightContain(string deviceId)
    {
        var (lo, hi) = Hash(deviceId);
        for (var i = 0; i < HashCount; i++)
        {
            var bit = (int)(((long)lo + i * (long)hi) % _bitSize);
            if ((_bits[bit / 8] & (1 << (bit % 8))) == 0)
            {
                return false;
            }
        }
        return true;
    }

    public void WriteTo(TsBinaryWriter writer)
    {
        writer.WriteVarUInt((ulong)_bitSize);
        writer.WriteVarUInt((ulong)_bits.Length);
        writer.WriteBytes(_bits);
    }

    public static DeviceBloom ReadFrom(ref TsBinaryReader reader)
    {
        var bitSize = checked((int)reader.ReadVarUInt());
        var length = checked((int)reader.ReadVarUInt());
        // Rejects a zero-length or oversized array, and a bit size the stored bytes cannot hold,
        // before allocating.
        if (bitSize <= 0 || length <= 0 || length > 64 * 1024 * 1024 || bitSize > (long)length * 8)
        {
            throw TsFileException.Corrupt("Bloom 头非法");
        }
        var bits = reader.ReadRawBytes(length).ToArray();
        return new DeviceBloom(bitSize, bits);
    }

    /// <summary>xxHash3 结果的前后两个 32 位小端字作双哈希的 h1 与步长。</summary>
    private static (uint lo, uint hi) Hash(string deviceId)
    {
        // Positions depend only on the ID's UTF-8 bytes, so Build and MightContain agree for equal
        // strings.
        var hash = XxHash3.Hash(System.Text.Encoding.UTF8.GetBytes(deviceId));
        var lo = (uint)(hash[0] | hash[1] << 8 | hash[2] << 16 | hash[3] << 24);
        var hi = (uint)(hash[4] | hash[5] << 8 | hash[6] << 16 | hash[7] << 24) | 1u; // 步长取奇数，保证非零
        return (lo, hi);
    }
}
