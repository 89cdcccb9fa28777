/*
 * Defines protobuf-net message contracts for join-request lists, a 128-bit identifier split into
 * two 64-bit halves, analytics events, event batches and batch acknowledgements, plus a static
 * English stemmer that turns text into search tokens. Each optional scalar field keeps a nullable
 * or null-able private backing field, so the ShouldSerializeX and ResetX pair tells protobuf-net
 * whether the field was set, while the public getter still returns "", 0 or false. Tokenize cleans
 * the input with Strip, walks it one character at a time, and stems each finished word (and, if
 * asked, each prefix) with Stem, keeping only unique results. Stem rewrites the StringBuilder it
 * is given through a fixed chain of Porter2 steps, relying on the R1/R2, short-syllable and
 * suffix-matching helpers below it.
 */
using System;
using System.Text;
using System.Globalization;
using ProtoBuf;
using System.Collections.Generic;

namespace Garvivo.CloudClient
{
	/// <summary>
	/// Wrapper message whose only declared content is repeated field 1, a list of JoinRequest
	/// entries.
	/// </summary>
	[ProtoContract]
    public class JoinRequests : IExtensible
	{
		/// <summary>
		/// Backing store that protobuf-net uses through IExtensible for fields not declared on this
		/// contract, so they survive a read and re-write.
		/// </summary>
		private IExtension extensionData;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

		/// <summary>
		/// Getter-only and created up front, so it is never null; protobuf-net adds decoded entries
		/// into this existing list rather than replacing it.
		/// </summary>
		[ProtoMember(1)] public List<JoinRequest> joinRequests { get; } = new List<JoinRequest>();

		[ProtoContract]
		public class JoinRequest : IExtensible
		{
			private IExtension extensionData;
			private string _userBiogDescription;
			private string _userReferenceURL1;
			private string _userReferenceURL2;
			private string _ownerUserEmail;
			IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

			/// <summary>
			/// The type Guid here resolves to the nested JoinRequests.Guid message (two fixed
			/// 64-bit halves), not System.Guid, because nested types of an enclosing class take
			/// precedence over the using System import.
			/// </summary>
			[ProtoMember(1, IsRequired = true)] public Guid Guid { get; set; }
			[ProtoMember(2, IsRequired = true)] public UInt64 joinRequestID { get; set; }
			[ProtoMember(3, IsRequired = true)] public string userMessage { get; set; } 
			[ProtoMember(4, IsRequired = true)] public string userFirstName { get; set; } 
			[ProtoMember(5, IsRequired = true)] public string userLastName { get; set; } 
			/// <summary>
			/// Reads as "" when never set. ShouldSerializeuserBiogDescription lets protobuf-net
			/// omit field 6 only while the backing field is null, so an explicit "" is still
			/// written. ResetuserBiogDescription returns the field to the unset state.
			/// </summary>
			[ProtoMember(6, IsRequired = false)][System.ComponentModel.DefaultValue("")] public string userBiogDescription { get => _userBiogDescription ?? ""; set => _userBiogDescription = value; }
			public bool ShouldSerializeuserBiogDescription() => _userBiogDescription != null;
			public void ResetuserBiogDescription() => _userBiogDescription = null;
			/// <summary>
			/// Uses the same unset-versus-empty pattern as userBiogDescription, for field 7.
			/// </summary>
			[ProtoMember(7, IsRequired = false)][System.ComponentModel.DefaultValue("")] public string userReferenceURL1 { get => _userReferenceURL1 ?? ""; set => _userReferenceURL1 = value; }
			public bool ShouldSerializeuserReferenceURL1() => _userReferenceURL1 != null;
			public void ResetuserReferenceURL1() => _userReferenceURL1 = null;
			/// <summary>
			/// Uses the same unset-versus-empty pattern, for field 8.
			/// </summary>
			[ProtoMember(8, IsRequired = false)][System.ComponentModel.DefaultValue("")] public string userReferenceURL2 { get => _userReferenceURL2 ?? ""; set => _userReferenceURL2 = value; }
			public bool ShouldSerializeuserReferenceURL2() => _userReferenceURL2 != null;
			public void ResetuserReferenceURL2() => _userReferenceURL2 = null;
			[ProtoMember(9, IsRequired = true)] public UInt64 requestUserID { get; set; }
			[ProtoMember(10, IsRequired = true)] public UInt64 sphereID {get; set;}
			[ProtoMember(11, IsRequired = true)] public string requestUserEmail { get; set; }
			[ProtoMember(12, IsRequired = true)] public UInt64 ownerUserID { get; set; }
			/// <summary>
			/// Field 13 is the only optional field after the required identifiers. It uses the same
			/// null-backed pattern, so the getter never returns null.
			/// </summary>
			[ProtoMember(13, IsRequired = false)][System.ComponentModel.DefaultValue("")] public string ownerUserEmail { get => _ownerUserEmail ?? ""; set => _ownerUserEmail = value; }
			public bool ShouldSerializeownerUserEmail() => _ownerUserEmail != null;
			public void ResetownerUserEmail() => _ownerUserEmail = null;
			[ProtoMember(14, IsRequired = true)] public UInt64 joinRequestStatus {get; set;}
		}

		/// <summary>
		/// Carries a 128-bit value as two 64-bit halves. The nullable backing fields let either
		/// half be absent on the wire while the getter reads 0.
		/// </summary>
		[ProtoContract]
		public class Guid : IExtensible
		{
			private IExtension extensionData;
			private UInt64? _lo;
			private UInt64? _hi;
			IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

			/// <summary>
			/// DataFormat.FixedSize makes protobuf-net encode the value as an 8-byte fixed64
			/// instead of a varint, so the size on the wire stays the same for any value.
			/// </summary>
			[ProtoMember(1, Name = "lo", IsRequired = false, DataFormat = DataFormat.FixedSize)] public UInt64 Lo { get => _lo.GetValueOrDefault(); set => _lo = value; }
			public bool ShouldSerializeLo() => _lo.HasValue;
			public void ResetLo() => _lo = null;
			[ProtoMember(2, Name = "hi", IsRequired = false, DataFormat = DataFormat.FixedSize)] public UInt64 Hi { get => _hi.GetValueOrDefault(); set => _hi = value; }
			public bool ShouldSerializeHi() => _hi.HasValue;
			public void ResetHi() => _hi = null;
		}
    }

    /// <summary>
    /// Analytics event with three required fields (sequence number, millisecond timestamp, event
    /// type), a repeated list of info strings and an optional criticality flag. The Name values set
    /// schema field names, while the wire encoding uses only the numbers.
    /// </summary>
    [ProtoContract]
    public class AnalyticsEventV2 : IExtensible
    {
        private IExtension extensionData;
        private bool? _isCritical;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        [ProtoMember(1, Name = "seq", IsRequired = true)]
        public int Seq { get; set; }

        [ProtoMember(2, Name = "timestamp_ms", IsRequired = true)]
        public long TimestampMs { get; set; }

        [ProtoMember(3, Name = "event_type", IsRequired = true)]
        public string EventType { get; set; }

        /// <summary>
        /// Maps to repeated field 4. Each string becomes its own entry, and the list is never null.
        /// </summary>
        [ProtoMember(4, Name = "info")]
        public List<string> Infoes { get; } = new List<string>();

        /// <summary>
        /// The nullable backing field records whether a value was ever assigned.
        /// ShouldSerializeIsCritical reports that to protobuf-net, so an explicit false can be told
        /// apart from an unset field.
        /// </summary>
        [ProtoMember(5, Name = "is_critical")]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsCritical { get => _isCritical.GetValueOrDefault(); set => _isCritical = value; }
        public bool ShouldSerializeIsCritical() => _isCritical.HasValue;
        public void ResetIsCritical() => _isCritical = null;
    }

    // -----------------------------------------------------------------------
    // Batch payload
    // -----------------------------------------------------------------------

    [ProtoContract]
    public class AnalyticsEventBatch : IExtensible
    {
        /// <summary>
        /// Batch message. FirstSeq and LastSeq are plain required integers, and nothing in this
        /// class checks them against the Seq values of the entries in Events.
        /// </summary>
        private IExtension extensionData;
        private string _platform;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        [ProtoMember(1, Name = "session_id", IsRequired = true)]
        public string SessionId { get; set; }

        [ProtoMember(2, Name = "client_build", IsRequired = true)]
        public int ClientBuild { get; set; }

        [ProtoMember(3, Name = "first_seq", IsRequired = true)]
        public int FirstSeq { get; set; }

        [ProtoMember(4, Name = "last_seq", IsRequired = true)]
        public int LastSeq { get; set; }

        [ProtoMember(5, Name = "events")]
        public List<AnalyticsEventV2> Events { get; } = new List<AnalyticsEventV2>();

        /// <summary>
        /// Optional field 6 uses the same null-backed pattern as the other optional strings, so
        /// reading an unset Platform gives "".
        /// </summary>
        [ProtoMember(6, Name = "platform")]
        [System.ComponentModel.DefaultValue("")]
        public string Platform { get => _platform ?? ""; set => _platform = value; }
        public bool ShouldSerializePlatform() => _platform != null;
        public void ResetPlatform() => _platform = null;
    }

    // -----------------------------------------------------------------------
    // Batch acknowledgement returned by the server
    // -----------------------------------------------------------------------

    [ProtoContract]
    public class AnalyticsBatchAck : IExtensible
    {
        /// <summary>
        /// Acknowledgement message with one required integer field.
        /// </summary>
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        [ProtoMember(1, Name = "last_seq_accepted", IsRequired = true)]
        public int LastSeqAccepted { get; set; }
    }

    /// <summary>
    /// Stems English words using the Porter2 ("Snowball") stemming algorithm.
    /// Word prefixes can optionally also be stemmed, for "live preview" searching of partial words.
    /// </summary>
    /// <remarks>
    /// Porter DF. "Snowball: A language for stemming algorithms". October 2001.
    /// See http://snowball.tartarus.org/texts/introduction.html and http://snowball.tartarus.org/algorithms/english/stemmer.html
    /// </remarks>
    public static class Tokenizer
    {
        /// <summary>
        /// Keyed by int, so char arguments convert to their code values on lookup. Only ContainsKey
        /// is ever used, and the bool values are ignored. Uppercase 'Y' is deliberately absent, so
        /// a y marked as 'Y' in Stem counts as a consonant.
        /// </summary>
        private static readonly Dictionary<int, bool> Vowels = new Dictionary<int, bool>() { { 'a', true }, { 'e', true }, { 'i', true }, { 'o', true }, { 'u', true }, { 'y', true } };
        /// <summary>
        /// Letters that must come right before a final "li" for Step 2 to delete that suffix.
        /// </summary>
        private static readonly Dictionary<int, bool> LiEnding = new Dictionary<int, bool>() { { 'c', true }, { 'd', true }, { 'e', true }, { 'g', true }, { 'h', true }, { 'k', true }, { 'm', true }, { 'n', true }, { 'r', true }, { 't', true } };
        /// <summary>
        /// Double consonants that Step 1b shortens to a single letter once a suffix is removed, for
        /// example "hopping" to "hopp" to "hop".
        /// </summary>
        private static readonly List<string> Doubles = new List<string>() { "bb", "dd", "ff", "gg", "mm", "nn", "pp", "rr", "tt" };
        // These exceptions must be treated as invariant by the stemmer; always performed first.
        private static readonly List<string> ExceptionInvariants = new List<string>() { "sky", "news", "howe", "atlas", "cosmos", "bias", "andes" };
        // The second pass of exceptions that must be stemmed after Step 1a.
        private static readonly List<string> ExceptionPorter_1AInvariants = new List<string>() { "inning", "outing", "canning", "herring", "earring", "proceed", "exceed", "succeed" };


        /// <summary>
        /// Tokenizes an input string into a collection of stemmed tokens.
        /// </summary>
        /// <param name="s">A string of any length.</param>
        /// <param name="withPrefixes">True to include prefixes during tokenization.</param>
        /// <param name="minPrefixLength">Minimum word length to stem as a prefix. Set this to a high number to exclude prefixes.</param>
        /// <returns>A sequence of unique strings generated as tokens by stemming strings.</returns>
        public static IEnumerable<string> Tokenize(string s, bool withPrefixes, int minPrefixLength = 0)
        {
            // Strip works in place on a fresh builder, so the caller's string is untouched. A null
            // s gives an empty builder, because the StringBuilder constructor treats null as
            // empty. The result is lowercase and keeps only letters, digits, whitespace and
            // apostrophes.
            s = Strip(new StringBuilder(s)).ToString();
            // The capacity is only a size hint. It equals the cleaned length, which bounds the
            // number of distinct tokens a single pass can add.
            var tokens = new List<string>(s.Length);
            // Collects the characters of the current word. Whitespace clears it.
            var mutableString = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Skip low surrogate. Included in conditional in case multiple are present.
                if (char.IsSurrogate(c))
                {
                    i++;
                }

                // Clearing on each whitespace character makes runs of several spaces harmless,
                // because an empty buffer just stays empty.
                if (char.IsWhiteSpace(c))
                {
                    // Stops mutableString from containing a previous token.
                    mutableString.Length = 0;
                }
                else
                {
                    mutableString.Append(c);

                    // A word ends at the last character or before whitespace. Stem shortens or
                    // rewrites mutableString here, which is harmless because the next character is
                    // whitespace (which clears the buffer) or the loop ends.
                    if (i + 1 == s.Length || char.IsWhiteSpace(s[i + 1]))
                    {
                        // EOF or next is whitespace; the word is valid and we always generate tokens for it.
                        var addSearch = Stem(mutableString);
                        // A linear search keeps each token once, in the order it first appears.
                        // For example, "cats cat" yields a single "cat".
                        if (!tokens.Contains(addSearch))
                        {
                            tokens.Add(addSearch);
                        }
                    }
                    // Generate the search token if this is the last character in a real word, as long as it's long enough.
                    else if (withPrefixes && mutableString.Length >= minPrefixLength)
                    {
                        // Number of characters is sufficient; generate a prefix token from the existing characters.
                        var mutableSearch = new StringBuilder(mutableString.ToString()); // Build a second buffer to stem the prefix.
                        // Stemming a copy matters because Stem rewrites its argument. Without the
                        // copy, later prefixes and the final whole word would be built on a
                        // stemmed form instead of the original characters.
                        var addSearch = Stem(mutableSearch);
                        if (!tokens.Contains(addSearch))
                        {
                            tokens.Add(addSearch);
                        }
                    }
                }
            }

            // Stem the overall phrase if prefixes are enabled.
            if (withPrefixes && !tokens.Contains(s))
            {
                // The whole cleaned input, spaces included, is added exactly as Strip left it,
                // without a Stem call. Tokenize(null, true) therefore returns a single "" token.
                tokens.Add(s);
            }

            // The list is fully built before it is returned, so enumerating the result does no
            // further stemming.
            return tokens;
        }

        /// <summary>
        /// Stems an English word using the Porter2 ("Snowball") stemming algorithm.
        /// </summary>
        /// <param name="word">An English word.</param>
        /// <returns>The English word stemmed using the Porter2 algorithm.</returns>
        /// <remarks>
        /// Porter DF. "Snowball: A language for stemming algorithms". October 2001.
        /// See http://snowball.tartarus.org/texts/introduction.html and http://snowball.tartarus.org/algorithms/english/stemmer.html
        /// </remarks>
        public static string Stem(StringBuilder word)
        {
            // Words of zero to two characters skip every step, and the builder is left unmodified.
            if (word.Length <= 2)
            {
                return word.ToString();
            }

            // The Porter2 exception list was included in the description of the algorithm.
            // We can just return these stems after completing our exception list checks.
            var exceptionString = StemException(word);
            if (exceptionString != null)
            {
                return exceptionString;
            }

            // Removes only one leading apostrophe. A word that started with "''" keeps its second
            // one.
            if (word[0] == '\'')
            {
                word.Remove(0, 1);
            }

            // Starting at true makes a y at the very start of the word count as following a vowel,
            // so it is marked too.
            bool lastCharIsVowel = true;
            for (var i = 0; i < word.Length; i++)
            {
                var c = word[i];
                if (char.IsSurrogate(c))
                {
                    i++;
                }

                // A y at the start or after a vowel becomes 'Y', which the helpers treat as a
                // consonant. For example, "yay" becomes "YaY": the first y is at the start, the
                // second follows 'a'. Any 'Y' left at the end is turned back into y.
                if (c == 'y' && lastCharIsVowel)
                {
                    word[i] = 'Y';
                    c = 'Y';
                }
                lastCharIsVowel = Vowels.ContainsKey(c);
            }

            var r2 = -1;
            // A fixed R1 for the few listed prefixes. -1 means R1 is still to be found by the loop
            // below.
            var r1 = PorterR1Exception(word);

            // This loop builds R1 and computes R2 values.
            var lastWasVowel = false;
            // When r1 starts at -1, the first vowel followed by a non-vowel sets r1 just past that
            // non-vowel, and the next such pair sets r2. For example, in "beautiful" the 't' at
            // index 4 gives r1 = 5 ("iful"), and the 'f' at index 6 gives r2 = 7 ("ul").
            for (var i = 0; i < word.Length; i++)
            {
                var c = word[i];
                if (char.IsSurrogate(c))
                {
                    i++;
                }

                // See the doc on R1 and R2, p.11 of the description of the algorithm.
                // Find the first V C.
                var isVowel = Vowels.ContainsKey(c);
                if (lastWasVowel && !isVowel)
                {
                    if (r1 == -1)
                    {
                        r1 = i + 1;
                        lastWasVowel = false;
                    }
                    else
                    {
                        r2 = i + 1;
                        break;
                    }
                }

                if (isVowel)
                {
                    lastWasVowel = true;
                }
            }

            // A region that was never found is empty, so it starts at the end of the word. Every
            // later test of the form word.Length - r then gives 0.
            if (r1 == -1) { r1 = word.Length; }
            if (r2 == -1) { r2 = word.Length; }

            // Step 0: Preludes
            // "'s'"
            if (word.Length > 2 && SuffixEqual(word, "'s'"))
            {
                // The length guards on these three branches keep SuffixEqual from reading before
                // index 0, which would throw, once the leading apostrophe has made the word
                // shorter.
                word.Length -= 3;
            }
            // "'s"
            else if (word.Length > 1 && SuffixEqual(word, "'s"))
            {
                word.Length -= 2;
            }
            // "'"
            else if (word.Length > 0 && SuffixEqual(word, "'"))
            {
                word.Length -= 1;
            }

            // Assure that R1 and R2 are within the word after removing "'".
            if (r1 > word.Length) { r1 = word.Length; }
            // Clamping after each step keeps word.Length - r1 and word.Length - r2 from going
            // negative when a suffix removal cuts into a region. The same pair of checks repeats
            // after every later step.
            if (r2 > word.Length) { r2 = word.Length; }

            // Step 1a
            // "sses"
            if (word.Length > 3 && SuffixEqual(word, "sses"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ss");
            }
            // "ied", "ies"
            else if (word.Length > 2 && (SuffixEqual(word, "ied") || SuffixEqual(word, "ies")))
            {
                // When more than one letter comes before the suffix, it becomes "i", otherwise
                // "ie". For example, "cries" (5 letters) becomes "cri", and "ties" (4 letters)
                // becomes "tie".
                if (word.Length > 4)
                {
                    word.Remove(word.Length - 3, 3);
                    word.Insert(word.Length, "i");
                }
                else
                {
                    word.Remove(word.Length - 3, 3);
                    word.Insert(word.Length, "ie");
                }
            }
            // "us"
            else if (word.Length > 2 && SuffixEqual(word, "us"))
            {
                // Do nothing; skip step.
            }
            // "ss"
            else if (word.Length > 2 && SuffixEqual(word, "ss"))
            {
                // Do nothing; skip step.
            }
            else if (word.Length > 0 && SuffixEqual(word, "s"))
            {
                // Delete "s" if the preceding word part contains a vowel not immediately preceding the "s".
                var found = false;
                // The scan stops two characters before the end, so it skips the final 's' and the
                // letter just before it. For example, "gas" has no vowel at index 0 and keeps its
                // 's', while "gaps" finds 'a' and becomes "gap".
                for (var i = 0; i < word.Length - 2; i++)
                {
                    var c = word[i];
                    if (char.IsSurrogate(c))
                    {
                        i++;
                    }

                    if (Vowels.ContainsKey(c))
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    word.Length -= 1;
                }
            }

            if (r1 > word.Length) { r1 = word.Length; }
            if (r2 > word.Length) { r2 = word.Length; }

            // Runs after Step 1a, so plurals reach these words too. For example, "innings" loses
            // its 's' to become "inning" and is returned here as is.
            foreach (var exception in ExceptionPorter_1AInvariants)
            {
                if (StringEqual(word, exception))
                {
                    return exception;
                }
            }

            // Step 1b
            // "eedly"
            if (word.Length > 4 && SuffixEqual(word, "eedly"))
            {
                // The suffix must start inside R1. For example, "agreedly" has r1 = 2 and 8 - 5 =
                // 3, so the test passes and the word becomes "agree".
                if (r1 <= (word.Length - 5))
                {
                    word.Remove(word.Length - 5, 5);
                    word.Insert(word.Length, "ee");
                }
            }
            // "ingly"
            else if (word.Length > 4 && SuffixEqual(word, "ingly"))
            {
                // Longer suffixes are tested first and only the first match runs, so "ingly" is
                // never handled as "ing".
                PorterStep1bP2(word, r1, 5);
            }
            // "edly"
            else if (word.Length > 3 && SuffixEqual(word, "edly"))
            {
                PorterStep1bP2(word, r1, 4);
            }
            // "ing"
            else if (word.Length > 2 && SuffixEqual(word, "ing"))
            {
                PorterStep1bP2(word, r1, 3);
            }
            // "eed"
            else if (word.Length > 2 && SuffixEqual(word, "eed"))
            {
                // This branch comes before "ed", so words ending in "eed" never reach the "ed"
                // rule. For example, "agreed" (r1 = 2, 6 - 2 = 4) becomes "agree", while "feed"
                // (r1 = 4, region length 0) stays as it is.
                if ((word.Length - r1) > 2)
                {
                    word.Remove(word.Length - 3, 3);
                    word.Insert(word.Length, "ee");
                }
            }
            // "ed"
            else if (word.Length > 1 && SuffixEqual(word, "ed"))
            {
                PorterStep1bP2(word, r1, 2);
            }

            if (r1 > word.Length) { r1 = word.Length; }
            if (r2 > word.Length) { r2 = word.Length; }

            // Step 1c
            if (word.Length > 2)
            {
                var lastChar = word[word.Length - 1];
                if (lastChar == 'y' || lastChar == 'Y')
                {
                    if (!Vowels.ContainsKey(word[word.Length - 2]))
                    {
                        word[word.Length - 1] = 'i';
                    }
                }
            }

            // Step 2
            // "ization"
            if ((word.Length - r1) > 6 && SuffixEqual(word, "ization"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ize");
            }
            // "ational"
            else if ((word.Length - r1) > 6 && SuffixEqual(word, "ational"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ate");
            }
            // "fulness"
            else if ((word.Length - r1) > 6 && SuffixEqual(word, "fulness"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ful");
            }
            // "ousness"
            else if ((word.Length - r1) > 6 && SuffixEqual(word, "ousness"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ous");
            }
            // "iveness"
            else if ((word.Length - r1) > 6 && SuffixEqual(word, "iveness"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ive");
            }
            // "tional"
            else if ((word.Length - r1) > 5 && SuffixEqual(word, "tional"))
            {
                word.Remove(word.Length - 6, 6);
                word.Insert(word.Length, "tion");
            }
            // "biliti"
            else if ((word.Length - r1) > 5 && SuffixEqual(word, "biliti"))
            {
                word.Remove(word.Length - 6, 6);
                word.Insert(word.Length, "ble");
            }
            // "lessli"
            else if ((word.Length - r1) > 5 && SuffixEqual(word, "lessli"))
            {
                word.Remove(word.Length - 6, 6);
                word.Insert(word.Length, "less");
            }
            // "entli"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "entli"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ent");
            }
            // "ation"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "ation"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ate");
            }
            // "alism"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "alism"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "al");
            }
            // "aliti"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "aliti"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "al");
            }
            // "ousli"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "ousli"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ous");
            }
            // "iviti"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "iviti"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ive");
            }
            // "fulli"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "fulli"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ful");
            }
            // "enci"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "enci"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ence");
            }
            // "anci"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "anci"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ance");
            }
            // "abli"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "abli"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "able");
            }
            // "izer"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "izer"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ize");
            }
            // "ator"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "ator"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ate");
            }
            // "alli"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "alli"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "al");
            }
            // "bli"
            else if ((word.Length - r1) > 2 && SuffixEqual(word, "bli"))
            {
                word.Remove(word.Length - 3, 3);
                word.Insert(word.Length, "ble");
            }
            // "ogi"
            else if ((word.Length - r1) > 2 && SuffixEqual(word, "ogi"))
            {
                if (word.Length > 3 && word[word.Length - 4] == 'l')
                {
                    word.Remove(word.Length - 3, 3);
                }
                word.Insert(word.Length, "og");
            }
            // "li"
            else if ((word.Length - r1) > 1 && SuffixEqual(word, "li"))
            {
                // The "li" is removed only when one of the LiEnding letters comes right before it.
                // For example, "quickli" (r1 = 4, region length 3) becomes "quick" because 'k' is
                // listed.
                if (word.Length > 2 && LiEnding.ContainsKey(word[word.Length - 3]))
                {
                    word.Remove(word.Length - 2, 2);
                }
            }

            if (r1 > word.Length) { r1 = word.Length; }
            if (r2 > word.Length) { r2 = word.Length; }

            // Step 3
            // "ational"
            if ((word.Length - r1) > 6 && SuffixEqual(word, "ational"))
            {
                word.Remove(word.Length - 7, 7);
                word.Insert(word.Length, "ate");
            }
            // "tional"
            else if ((word.Length - r1) > 5 && SuffixEqual(word, "tional"))
            {
                word.Remove(word.Length - 6, 6);
                word.Insert(word.Length, "tion");
            }
            // "alize"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "alize"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "al");
            }
            // "icate"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "icate"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ic");
            }
            // "iciti"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "iciti"))
            {
                word.Remove(word.Length - 5, 5);
                word.Insert(word.Length, "ic");
            }
            // "ative"
            else if ((word.Length - r1) > 4 && SuffixEqual(word, "ative"))
            {
                // "ative" is the one Step 3 suffix that must also lie inside R2. Otherwise the
                // word stays unchanged.
                if ((word.Length - r2) > 4)
                {
                    word.Remove(word.Length - 5, 5);
                }
            }
            // "ical"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "ical"))
            {
                word.Remove(word.Length - 4, 4);
                word.Insert(word.Length, "ic");
            }
            // "ness"
            else if ((word.Length - r1) > 3 && SuffixEqual(word, "ness"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "ful"
            else if ((word.Length - r1) > 2 && SuffixEqual(word, "ful"))
            {
                word.Remove(word.Length - 3, 3);
            }

            if (r1 > word.Length) { r1 = word.Length; }
            if (r2 > word.Length) { r2 = word.Length; }

            // Step 4
            // "ement"
            if ((word.Length - r2) > 4 && SuffixEqual(word, "ement"))
            {
                word.Remove(word.Length - 5, 5);
            }
            // "ance"
            else if ((word.Length - r2) > 3 && SuffixEqual(word, "ance"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "ence"
            else if ((word.Length - r2) > 3 && SuffixEqual(word, "ence"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "able"
            else if ((word.Length - r2) > 3 && SuffixEqual(word, "able"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "ible"
            else if ((word.Length - r2) > 3 && SuffixEqual(word, "ible"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "ment"
            else if ((word.Length - r2) > 3 && SuffixEqual(word, "ment"))
            {
                word.Remove(word.Length - 4, 4);
            }
            // "ant"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ant"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ent"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ent"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ism"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ism"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ate"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ate"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "iti"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "iti"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ous"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ous"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ive"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ive"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "ize"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ize"))
            {
                word.Remove(word.Length - 3, 3);
            }
            // "sion", "tion"
            else if ((word.Length - r2) > 2 && SuffixEqual(word, "ion"))
            {
                // "ion" is removed only when 's' or 't' comes right before it.
                if (word.Length > 3)
                {
                    var c = word[word.Length - 4];
                    if (c == 's' || c == 't')
                    {
                        word.Remove(word.Length - 3, 3);
                    }
                }
            }
            // "al"
            else if ((word.Length - r2) > 1 && SuffixEqual(word, "al"))
            {
                word.Remove(word.Length - 2, 2);
            }
            // "er"
            else if ((word.Length - r2) > 1 && SuffixEqual(word, "er"))
            {
                word.Remove(word.Length - 2, 2);
            }
            // "ic"
            else if ((word.Length - r2) > 1 && SuffixEqual(word, "ic"))
            {
                word.Remove(word.Length - 2, 2);
            }

            if (r1 > word.Length) { r1 = word.Length; }
            if (r2 > word.Length) { r2 = word.Length; }

            // Step 5
            // "e"
            if ((word.Length - r1) > 0 && SuffixEqual(word, "e"))
            {
                // If 'e' is found, there may have been some stemming in R1 or R2;
                // if not, a previous syllable can decide whether to remove the 'e' now.
                if ((word.Length - r2) > 0 || !PorterCheckShortSyllable(word, (word.Length - 2)))
                {
                    word.Remove(word.Length - 1, 1);
                }
            }
            // "l"
            else if ((word.Length - r2) > 0 && SuffixEqual(word, "l"))
            {
                // One 'l' of a final "ll" inside R2 is removed.
                if (word.Length > 1 && word[word.Length - 2] == 'l')
                {
                    word.Remove(word.Length - 1, 1);
                }
            }

            // Reset the 'Y' of words that change meaning after stemming.
            for (var i = 0; i < word.Length; i++)
            {
                var c = word[i];
                // Skip low surrogate. Included in conditional in case multiple are present.
                if (char.IsSurrogate(c))
                {
                    i++;
                }

                if (c == 'Y')
                {
                    word[i] = 'y';
                }
            }

            return word.ToString();
        }

        /// <summary>
        /// Returns a new string with all non-alpha and numeric, and non-whitespace removed.
        /// </summary>
        /// <param name="s">A string.</param>
        /// <returns>The input string with all ASCII, non-alpha and numeric, and non-whitespace characters removed.</returns>
        public static StringBuilder Strip(StringBuilder s)
        {
            // Edits the given builder in place and returns the same instance. There is no copy.
            var mutableString = s;

            // This is a loop running two cursors over the same string.
            // Use index j to keep track of output in the last slot and update as needed, leaving
            // you with a string free of non-alpha and numeric, and non-whitespace characters.
            var j = 0;
            // The write index j never passes the read index i, so each kept character is written
            // over one that has already been read. The final Length = j cuts off what is left.
            for (var i = 0; i < mutableString.Length; i++)
            {
                var c = mutableString[i];
                var advanced = char.IsSurrogate(c);
                // Apostrophes are kept so that Stem can handle possessive endings. For example,
                // "Don't!" becomes "don't": the 'D' is lowercased and the '!' is dropped.
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '\'')
                {
                    // Skips the write when the character is already lowercase and already at its
                    // final position, as is true for every character before the first removal.
                    if (j != i || !char.IsLower(c))
                    {
                        mutableString[j] = char.ToLower(c, CultureInfo.InvariantCulture);
                        if (advanced)
                        {
                            mutableString[j + 1] = char.ToLower(mutableString[i + 1], CultureInfo.InvariantCulture);
                        }
                    }

                    j++;
                    if (advanced)
                    {
                        j++;
                    }
                }
                if (advanced)
                {
                    i++;
                }
            }

            mutableString.Length = j;
            return mutableString;
        }

        /// <summary>
        /// Shared second half of Step 1b. The suffix is removed only when a vowel appears before
        /// it. The remaining stem then gains an 'e' after "at", "bl" or "iz", loses one letter of a
        /// listed double, or gains an 'e' if it is a short word.
        /// </summary>
        private static void PorterStep1bP2(StringBuilder mutableString, int r1, int suffixLength)
        {
            // Delete "ed", "edly", "ing", "ingly" if the preceding word part contains a vowel.
            var found = false;
            // r1 is a copy held by this method, so clamping it at the next step affects only this
            // call. Stem repeats its own clamp after Step 1b.
            for (var i = 0; i < mutableString.Length - suffixLength; i++)
            {
                var c = mutableString[i];
                if (char.IsSurrogate(c))
                {
                    i++;
                }

                if (Vowels.ContainsKey(c))
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                mutableString.Length -= suffixLength;
                if (r1 > mutableString.Length) { r1 = mutableString.Length; }
                if (mutableString.Length > 2 && SuffixEqual(mutableString, "at"))
                {
                    mutableString.Append('e');
                }
                else if (mutableString.Length > 2 && SuffixEqual(mutableString, "bl"))
                {
                    mutableString.Append('e');
                }
                else if (mutableString.Length > 2 && SuffixEqual(mutableString, "iz"))
                {
                    mutableString.Append('e');
                }
                else
                {
                    var exceptionFound = false;
                    if (mutableString.Length > 2)
                    {
                        foreach (var exception in Doubles)
                        {
                            if (SuffixEqual(mutableString, exception))
                            {
                                exceptionFound = true;
                            }
                        }
                    }

                    // For example, "hopping" becomes "hopp" and then "hop" here, while "hoping"
                    // becomes "hop" and gains an e to become "hope", because r1 = 3 equals its
                    // length and "hop" ends in a short syllable.
                    if (exceptionFound)
                    {
                        mutableString.Length -= 1;
                    }
                    else if (PorterIsShortWord(mutableString, r1))
                    {
                        mutableString.Append('e');
                    }
                }
            }
        }

        /// <summary>
        /// A word is short only when R1 is empty and its last letters form a short syllable.
        /// </summary>
        private static bool PorterIsShortWord(StringBuilder mutableString, int r1)
        {
            if (r1 != mutableString.Length)
            {
                return false;
            }

            return PorterCheckShortSyllable(mutableString, mutableString.Length - 1);
        }

        /// <summary>
        /// position is the index of the syllable's last letter. The result is true for a non-vowel
        /// after a vowel that either starts at index 0, as in "ab", or follows a non-vowel and is
        /// not w, x or Y. Any position below 1 gives false.
        /// </summary>
        private static bool PorterCheckShortSyllable(StringBuilder mutableString, int position)
        {
            if (position < 1)
            {
                return false;
            }

            var endCharacter = (int)mutableString[position];
            if (Vowels.ContainsKey(endCharacter))
            {
                return false;
            }

            if (!(Vowels.ContainsKey(mutableString[position - 1])))
            {
                return false;
            }

            if (position > 1)
            {
                if (endCharacter == 'w' || endCharacter == 'x' || endCharacter == 'Y')
                {
                    return false;
                }

                if (Vowels.ContainsKey(mutableString[position - 2]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the whole word exactly, so only words that are already lowercase and have no
        /// apostrophes can match. Words in the invariant list come back as they are, and the rest
        /// map to fixed stems.
        /// </summary>
        private static string StemException(StringBuilder s)
        {
            foreach (var word in ExceptionInvariants)
            {
                if (StringEqual(s, word))
                {
                    return word;
                }
            }

            if (StringEqual(s, "skis")) { return "ski"; }
            if (StringEqual(s, "skies")) { return "sky"; }
            if (StringEqual(s, "dying")) { return "die"; }
            if (StringEqual(s, "lying")) { return "lie"; }
            if (StringEqual(s, "tying")) { return "tie"; }
            if (StringEqual(s, "idly")) { return "idl"; }
            if (StringEqual(s, "gently")) { return "gentl"; }
            if (StringEqual(s, "ugly")) { return "ugli"; }
            if (StringEqual(s, "early")) { return "earli"; }
            if (StringEqual(s, "only")) { return "onli"; }
            if (StringEqual(s, "singly")) { return "singl"; }

            // No exception matched.
            return null;
        }

        /// <summary>
        /// The listed prefixes get a fixed R1 just past the prefix. The length tests make sure the
        /// prefix fits before SubstringEqual reads it.
        /// </summary>
        private static int PorterR1Exception(StringBuilder mutableString)
        {
            if (mutableString.Length > 5 && SubstringEqual(mutableString, "commun", 0))
            {
                return 6;
            }

            if ((mutableString.Length > 4 && SubstringEqual(mutableString, "arsen", 0)) ||
                (mutableString.Length > 4 && SubstringEqual(mutableString, "gener", 0)))
            {
                return 5;
            }

            return -1;
        }

        // StringBuilder equality and suffix tests
        public static bool StringEqual(StringBuilder one, string two)
        {
            // Different lengths fail at once. Otherwise the characters are compared one by one
            // from index 0.
            if (one.Length != two.Length)
            {
                return false;
            }

            return SubstringEqual(one, two, 0);
        }

        /// <summary>
        /// Compares characters one by one, by their char values. It does no bounds check, so
        /// oneStart must be at least 0 and oneStart + two.Length must not pass one.Length,
        /// otherwise the indexer throws.
        /// </summary>
        public static bool SubstringEqual(StringBuilder one, string two, int oneStart)
        {
            var firstIndex = oneStart;
            var j = 0;
            var length = two.Length;
            for (var i = 0; i < length; i++)
            {
                if (one[firstIndex] != two[j])
                {
                    return false;
                }

                firstIndex++;
                j++;
            }

            return true;
        }

        /// <summary>
        /// The start index is negative when two is longer than one, which is why every call site
        /// first checks the length of the word or region.
        /// </summary>
        public static bool SuffixEqual(StringBuilder one, string two)
        {
            return SubstringEqual(one, two, one.Length - two.Length);
        }
    }
}
