using System;

namespace DorlaRex.Api
{
    /// <summary>
    /// Splits a string at every delimiter character, skipping empty tokens, as Java's StringTokenizer.
    /// </summary>
    public class StringTokenizer
    {
        private readonly string[] tokens;
        private int position;

        public StringTokenizer(string str, string delimiters)
        {
            tokens = str.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        public bool hasMoreTokens()
        {
            return position < tokens.Length;
        }

        public string nextToken()
        {
            if (!hasMoreTokens())
            {
                throw new InvalidOperationException("No more tokens");
            }
            return tokens[position++];
        }
    }
}
