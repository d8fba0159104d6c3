/*
 * Models a leaderboard as a list of named entries plus a tag. It can be read from server JSON as a
 * ReceiveMessage and turned into a compact binary form for lobby events. Serialize writes an Int32
 * entry count; for each entry it writes a length-prefixed UTF-8 name, an 8-byte position, a 4-byte
 * points value and a 1-byte flag, then a length-prefixed tag. Deserialize reads the same layout
 * back and checks every length against the bytes left. Integers use BitConverter's machine byte
 * order on both ends.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TimeAttackCore.Data;

[Serializable]
internal class LeaderboardRenderEntry
{
    public string name;
    /// <summary>
    /// Deserialize reads this as Int64 and casts it back, so all 64 bits round-trip.
    /// </summary>
    public ulong position;
    public int points;
    public bool isLocal;
}

[Serializable]
internal class LeaderboardRender : ReceiveMessage
{
    public List<LeaderboardRenderEntry> entries;
    public string tag;

    public byte[] Serialize()
    {
        var list = new List<byte>();

        // write count
        list.AddRange(BitConverter.GetBytes(entries.Count));

        foreach (var e in entries)
        {
            // write string
            var nameBytes = Encoding.UTF8.GetBytes(e.name);
            // Length in bytes, not characters, so "é" counts as 2; name and tag must not be null,
            // since Encoding.GetBytes throws on null.
            list.AddRange(BitConverter.GetBytes(nameBytes.Length));
            list.AddRange(nameBytes);

            // write numbers
            list.AddRange(BitConverter.GetBytes(e.position));
            list.AddRange(BitConverter.GetBytes(e.points));
            // BitConverter.GetBytes(bool) yields exactly one byte, which matches the 1 in
            // MinEntrySize.
            list.AddRange(BitConverter.GetBytes(e.isLocal));
        }

        // write final tag
        var tagBytes = Encoding.UTF8.GetBytes(tag);
        list.AddRange(BitConverter.GetBytes(tagBytes.Length));
        list.AddRange(tagBytes);

        return list.ToArray();
    }

    public static LeaderboardRender Deserialize(byte[] data)
    {
        int offset = 0;

        // smallest encoded entry: name length, position, points, isLocal
        const int MinEntrySize = 4 + 8 + 4 + 1;

        void Require(int size)
        {
            // Written as a comparison against the bytes remaining, so adding offset cannot
            // overflow; a negative length read from corrupt data is rejected too.
            if (size < 0 || size > data.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(data), "Leaderboard data is truncated or malformed.");
        }

        string ReadString()
        {
            Require(4);
            int length = BitConverter.ToInt32(data, offset);
            offset += 4;
            Require(length);
            string s = Encoding.UTF8.GetString(data, offset, length);
            offset += length;
            return s;
        }

        Require(4);
        int count = BitConverter.ToInt32(data, offset);
        offset += 4;

        // Rejects forged counts before the list capacity is allocated: 40 bytes left after the
        // count allows at most 40 / 17 = 2 entries.
        if (count < 0 || count > (data.Length - offset) / MinEntrySize)
            throw new ArgumentOutOfRangeException(nameof(data), "Leaderboard entry count is out of range.");

        var entries = new List<LeaderboardRenderEntry>(count);

        for (int i = 0; i < count; i++)
        {
            string name = ReadString();

            Require(8);
            ulong position = (ulong)BitConverter.ToInt64(data, offset);
            offset += 8;

            Require(4);
            int points = BitConverter.ToInt32(data, offset);
            offset += 4;

            Require(1);
            // Any nonzero byte reads as true.
            bool isLocal = BitConverter.ToBoolean(data, offset);
            offset += 1;

            entries.Add(new LeaderboardRenderEntry()
            {
                name = name,
                position = position,
                points = points,
                isLocal = isLocal
            });
        }

        string tag = ReadString();

        return new LeaderboardRender()
        {
            entries = entries,
            tag = tag
        };
    }

    /// <summary>
    /// Marks every entry whose name matches exactly, duplicates included; entries that don't match
    /// keep their current flag rather than being cleared.
    /// </summary>
    public void SetLocalPlayer(string player)
    {
        foreach (var entry in entries)
        {
            if (entry.name == player)
            {
                entry.isLocal = true;
            }
        }
    }
}
