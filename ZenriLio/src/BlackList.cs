/*
 * The licence server's blacklist answer: entries separated by '|'. The first entry echoes the
 * request's "#<time>" token, the others are revoked serials. BlackListParser.Read parses it; an
 * empty entry makes the answer corrupt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenriLio
{
    public class BlackListEntry
    {
        public string Serial;
    }

    public class BlackList
    {
        public List<BlackListEntry> Serials = new List<BlackListEntry>();

        /// <summary>
        /// Only the serials that were asked about count; the echoed token is never one.
        /// </summary>
        public List<string> GetBlackSerials(List<string> sentSerials)
        {
            return Serials.Skip(1).Select(e => e.Serial).Where(s => sentSerials.Contains(s) && !s.StartsWith("#")).ToList();
        }
    }

    public static class BlackListParser
    {
        public static BlackList Read(string answer)
        {
            BlackList list = new BlackList();
            foreach (string entry in answer.Split('|'))
            {
                if (entry.Length == 0)
                    throw new BlackListCorruptionException("Empty entry in the black list.");
                list.Serials.Add(new BlackListEntry { Serial = entry });
            }
            return list;
        }
    }

    public class BlackListCorruptionException : Exception
    {
        public BlackListCorruptionException(string message)
            : base(message)
        {
        }
    }
}
