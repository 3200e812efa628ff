/*
 * Collects the distinct characters of an index alphabet and turns them into a TrieIndexHeader.
 * Callers chain AddChar and AddString calls, then call Build once; Build sorts the collected list
 * with TrieCharacterComparer and derives the header's size fields from the character count.
 */
using System;
using System.Collections.Generic;
using AutoComplete.DataStructure;

namespace AutoComplete.Builders
{
    class TrieIndexHeaderBuilder
    {
        /// <summary>
        /// Distinct characters in first-added order until Build sorts them.
        /// </summary>
        private readonly List<char> _characterList;

        public TrieIndexHeaderBuilder()
        {
            _characterList = new List<char>();
        }

        internal  TrieIndexHeaderBuilder AddChar(char character)
        {
            // Contains is a linear scan, so adding n characters costs O(n²) overall.
            if(_characterList.Contains(character)==false)
            {
                _characterList.Add(character);
            }
            return this;
        }

        internal TrieIndexHeaderBuilder AddString(string value)
        {
            // Null or empty input throws ArgumentException rather than adding nothing.
            if(string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("value");
            }

            foreach(var item in value)
            {
                AddChar(item);
            }
            return this;
        }

        internal TrieIndexHeader Build()
        {
            var header = new TrieIndexHeader();
            header.CharacterList = _characterList;
            _characterList.Sort(new TrieCharacterComparer());
            // Passed by ref so the metric writes reach the returned header even if TrieIndexHeader
            // is a value type.
            CalculateMetrics(ref header);
            return header;
        }
        private void CalculateMetrics(ref TrieIndexHeader header)
        {
            header.COUNT_OF_CHARSET = _characterList.Count;

            // These are ceiling divisions: with 40 characters, 40/8 = 5 with no remainder gives 5,
            // and 40/32 = 1 with remainder 8 gives 2, so the next line yields 8.
            header.COUNT_OF_CHILDREN_FLAGS = (header.COUNT_OF_CHARSET / 8) + ((header.COUNT_OF_CHARSET % 8) != 0 ? 1 : 0);
            header.COUNT_OF_CHILDREN_FLAGS_IN_BYTES = (header.COUNT_OF_CHARSET / 32) + ((header.COUNT_OF_CHARSET % 32) != 0 ? 1 : 0);
            header.COUNT_OF_CHILDREN_FLAGS_BIT_ARRAY_IN_BYTES = header.COUNT_OF_CHILDREN_FLAGS_IN_BYTES * 4;

            // Each length adds one field size to the previous one, giving running offsets up to
            // the total LENGTH_OF_STRUCT.
            header.LENGTH_OF_CHILDREN_FLAGS = header.COUNT_OF_CHARACTER_IN_BYTES + header.COUNT_TERMINAL_SIZE_IN_BYTES;
            header.LENGTH_OF_CHILDREN_OFFSET = header.LENGTH_OF_CHILDREN_FLAGS + header.COUNT_OF_CHILDREN_FLAGS_BIT_ARRAY_IN_BYTES;
            header.LENGHT_OF_TEXT_FILE_START_POSITION_IN_BYTES = header.LENGTH_OF_CHILDREN_OFFSET + header.COUNT_OF_TEXT_FILE_START_POSITION_IN_BYTES;
            header.LENGTH_OF_STRUCT = header.LENGHT_OF_TEXT_FILE_START_POSITION_IN_BYTES + header.COUNT_OF_CHILDREN_OFFSET_IN_BYTES;
        }
    }
}
