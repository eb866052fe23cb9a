/*
 * Builds random titles from a dictionary of words tagged with parts of speech. WordEntry turns a
 * code string into PartsOfSpeech flags. NameGenerator picks one of its word patterns at random and
 * fills each slot with a random dictionary word whose flags include all of that slot's flags,
 * capitalizing words as it goes. The slots The and Of are written as fixed text without consulting
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valvavel.Device.JamMan
{
    public class WordEntry
    {
        public string Word { get; set; }
        public PartsOfSpeech Parts { get; set; }
        public string PartCharCodes
        {
            // This property can only be set. Parts starts from None, and each recognized letter
            // ORs in one flag, while unknown letters and q, s and u add nothing. For example,
            // "Ntp" yields Noun | VerbTransitive | Plural. A null or empty string throws.
            set
            {
                if (value == null || value.Length == 0)
                    throw new ArgumentException();

                Parts = PartsOfSpeech.None;
                for (int i = 0; i < value.Length; i++)
                {
                    char charCode = value[i];
                    switch (charCode)
                    {
                        case 'N': Parts |= PartsOfSpeech.Noun; break;
                        case 'p': Parts |= PartsOfSpeech.Plural; break;
                        case 'h': Parts |= PartsOfSpeech.NounPhrase; break;
                        case 'V': Parts |= PartsOfSpeech.VerbParticiple; break;
                        case 't': Parts |= PartsOfSpeech.VerbTransitive; break;
                        case 'i': Parts |= PartsOfSpeech.VerbIntransitive; break;
                        case 'A': Parts |= PartsOfSpeech.Adjective; break;
                        case 'v': Parts |= PartsOfSpeech.Adverb; break;
                        case 'C': Parts |= PartsOfSpeech.Adjective; break; // Conjunction - for this use, count it as an adjective. It simplifies pattern matching.
                        case 'P': Parts |= PartsOfSpeech.Preposition; break;
                        case 'q': break; // post-adjective
                        case 'r': Parts |= PartsOfSpeech.Pronoun; break;
                        case 'o': Parts |= PartsOfSpeech.Nominative; break;
                        case 's': break;
                        case 'u': break;
                        case '!': Parts |= PartsOfSpeech.Interjection; break;
                        case 'D': Parts |= PartsOfSpeech.DefiniteArticle; break;
                        case 'I': Parts |= PartsOfSpeech.IndefiniteArticle; break;
                    }
                }
            }
        }
    }
    
    public class NameGenerator
    {
        private readonly List<WordEntry> _dictionary;
        private readonly PartsOfSpeech[][] _patterns; // max desired output will determine the max length of each pattern
        private readonly Random _random = new Random();

        public NameGenerator(IEnumerable<WordEntry> dictionary, params PartsOfSpeech[][] patterns)
        {
            // Both arguments are required, and an empty patterns array is rejected because
            // CreateRandomName always picks one.
            if (dictionary == null || patterns == null)
                throw new ArgumentNullException();

            if (patterns.Length == 0)
                throw new ArgumentException();

            _patterns = patterns;
            // The dictionary is copied into a list so words can be picked by random index.
            _dictionary = dictionary.ToList();
        }

        /// <summary>
        /// Capitalizes only the first letter and leaves the rest unchanged. A preposition of four
        /// letters or fewer keeps its case unless it is the first word, so "over" stays "over" in
        /// the middle of a title while "under" becomes "Under".
        /// </summary>
        private string GetAsTitleCase(string word, PartsOfSpeech part, bool isFirstWord)
        {
            if (!isFirstWord)
            {
                if (part == PartsOfSpeech.Conjunction && (word == "and" || word == "but" || word == "for" || word == "nor" || word == "or"))
                    return word;

                // Size 4 prepositions only...
                if (part == PartsOfSpeech.Preposition && word.Length <= 4)
                    return word;
            }

            return word.Length > 0 ? char.ToUpper(word[0]) + word.Substring(1) : string.Empty;
        }

        public string CreateRandomName()
        {
            // Random.Next(n) returns a value from 0 to n - 1, so every pattern can be chosen.
            PartsOfSpeech[] nextPattern = _patterns[_random.Next(_patterns.Length)];
            System.Text.StringBuilder name = new StringBuilder();
            
            for (int i = 0; i < nextPattern.Length; i++)
            {
                PartsOfSpeech part = nextPattern[i];
                int wordIndex = 0;

                // Add the word spacer
                if (i > 0)
                    name.Append(" ");

                // Add the word
                if (part == PartsOfSpeech.The)
                {
                    string the = (i == 0) ? "The" : "the"; // use lower case unless the first word in the pattern is "The"
                    name.Append(the);
                }
                else if (part == PartsOfSpeech.Of)
                {
                    string of = (i == 0) ? "Of" : "of"; // use lower case unless the first word in the pattern is "Of"
                    name.Append(of);
                }
                else
                {
                    // Keeps drawing random words until one carries every flag of the slot. With a
                    // composite slot such as Noun | Plural, a word tagged only Noun is rejected.
                    // Each slot used by a pattern therefore needs at least one matching word in
                    // the dictionary.
                    do
                    {
                        wordIndex = _random.Next(_dictionary.Count);
                    } while ((_dictionary[wordIndex].Parts & part) != part); // both need to be true for match - operator precedence issue; bit mask against zero is always true

                    // i == 0 marks the first word, which is always capitalized.
                    string word = GetAsTitleCase(_dictionary[wordIndex].Word, part, i == 0);
                    name.Append(word);
                }
            }
            return name.ToString();
        }
    }
}
