/*
 * Holds one set of rename settings and turns an element's current name plus its position in the
 * list into a new name. Apply runs its steps in a fixed order: trim the start, then the end, then
 * find-and-replace, letter case, prefix and suffix, and finally the number. Validate reports bad
 * settings as a message before Apply is used. Apply itself skips a regex that does not parse and
 * ignores negative trims.
 */
using System;
using System.Text.RegularExpressions;

namespace AlraDex.BatchRename.Models {
	public class RenameRules {
		public string FindText { get; set; } = string.Empty;
		public string ReplaceText { get; set; } = string.Empty;
		public int TrimStart { get; set; }
		public int TrimEnd { get; set; }
		public bool MatchCase { get; set; }
		public bool UseRegex { get; set; }
		public LetterCase Case { get; set; }
		public string Prefix { get; set; } = string.Empty;
		public string Suffix { get; set; } = string.Empty;
		public bool Numbering { get; set; }
		/// <summary>
		/// The number for an item is NumberStart + index × NumberStep, padded to NumberDigits; with
		/// the defaults 1, 1 and 2, index 4 gives "05".
		/// </summary>
		public int NumberStart { get; set; } = 1;
		public int NumberStep { get; set; } = 1;
		public int NumberDigits { get; set; } = 2;
		public string NumberSeparator { get; set; } = "_";
		public NumberPlacement NumberAt { get; set; }

		/// <summary>
		/// ReplaceText, MatchCase and UseRegex are not checked because they only act when FindText
		/// is set.
		/// </summary>
		public bool IsEmpty {
			get {
				return TrimStart == 0 && TrimEnd == 0 && string.IsNullOrEmpty(FindText) &&
					   Case == LetterCase.Unchanged && string.IsNullOrEmpty(Prefix) &&
					   string.IsNullOrEmpty(Suffix) && !Numbering;
			}
		}

		/// <summary>
		/// Check the rules before they are applied: negative trims, a zero numbering step,
		/// a digit count out of range and an invalid regex. Returns a message to show,
		/// or null when the rules are fine.
		/// </summary>
		public string Validate() {
			if (TrimStart < 0 || TrimEnd < 0) return "Количество удаляемых символов не может быть отрицательным.";
			// A zero step would give every item the same number.
			if (Numbering && NumberStep == 0) return "Шаг нумерации не может быть нулевым, номера не будут меняться.";
			if (Numbering && (NumberDigits < 1 || NumberDigits > 9)) return "Разрядность номера должна быть от 1 до 9.";
			if (UseRegex && !string.IsNullOrEmpty(FindText)) {
				try {
					// The Regex is built only to see whether the pattern parses. No options are
					// used, so case handling does not affect this check.
					new Regex(FindText);
				}
				catch (ArgumentException ex) {
					return "Неверное регулярное выражение: " + Core.RevitErrors.Explain(ex);
				}
			}
			return null;
		}

		/// <summary>
		/// Index 0 gets NumberStart. The trims cut the name as it stands before any text is added,
		/// so a prefix or number is never trimmed away.
		/// </summary>
		public string Apply(string name, int index) {
			var result = name ?? string.Empty;

			// Remove characters from the start/end
			if (TrimStart > 0)
				result = TrimStart >= result.Length ? string.Empty : result.Substring(TrimStart);

			// TrimEnd works on the string already cut at the start. For "ABCDEF" with both trims 2
			// the result is "CD"; with TrimStart 4 only "EF" is left, so TrimEnd 3 empties it.
			if (TrimEnd > 0)
				result = TrimEnd >= result.Length ? string.Empty : result.Substring(0, result.Length - TrimEnd);

			// Replace text or regex
			if (!string.IsNullOrEmpty(FindText)) {
				if (UseRegex) {
					var options = MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
					try {
						// Regex.Replace treats $-groups in ReplaceText as substitutions, so "$1"
						// inserts the first captured group.
						result = Regex.Replace(result, FindText, ReplaceText ?? string.Empty, options);
					}
					catch (ArgumentException) {
						// Invalid regex - leave the result unchanged.
					}
				}
				else {
					result = ReplacePlain(result, FindText, ReplaceText ?? string.Empty, MatchCase);
				}
			}

			// Letter case
			result = ApplyCase(result, Case);

			// Prefix and suffix
			if (!string.IsNullOrEmpty(Prefix))
				result = Prefix + result;
			// Case has already been applied, so the prefix and suffix keep the letters exactly as
			// typed.
			if (!string.IsNullOrEmpty(Suffix))
				result += Suffix;

			// Numbering
			if (Numbering) {
				// The sum is worked out in long so index × step cannot overflow int. Start 10,
				// step -3 and index 5 give -5, which formats as "-05".
				var number = FormatNumber((long)NumberStart + (long)index * NumberStep, NumberDigits);
				var sep = NumberSeparator ?? string.Empty;
				// With placement Prefix, separator "_" and number "03", "Plan" becomes "03_Plan";
				// otherwise it becomes "Plan_03".
				result = NumberAt == NumberPlacement.Prefix ? number + sep + result : result + sep + number;
			}

			return result;
		}

		static string FormatNumber(long value, int digits) {
			// Only the digits are padded and the sign goes in front, so -7 with 3 digits gives
			// "-007".
			var body = Math.Abs(value).ToString().PadLeft(digits, '0');
			return value < 0 ? "-" + body : body;
		}

		static string ReplacePlain(string source, string find, string replace, bool matchCase) {
			var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			var builder = new System.Text.StringBuilder();
			var start = 0;
			while (true) {
				// The search restarts after each match, so matches never overlap and inserted text
				// is not searched again. For example, "aaa" with find "aa" replaces once and keeps
				// the last "a". FindText is non-empty here because Apply checks it.
				var index = source.IndexOf(find, start, comparison);
				if (index < 0) break;
				builder.Append(source, start, index - start);
				builder.Append(replace);
				start = index + find.Length;
			}
			builder.Append(source, start, source.Length - start);
			return builder.ToString();
		}

		static string ApplyCase(string s, LetterCase mode) {
			if (string.IsNullOrEmpty(s) || mode == LetterCase.Unchanged) return s;
			switch (mode) {
				case LetterCase.Upper: return s.ToUpperInvariant();
				case LetterCase.Lower: return s.ToLowerInvariant();
				case LetterCase.Sentence: {
						var lower = s.ToLowerInvariant();
						for (var i = 0; i < lower.Length; i++) {
							// Leading digits and spaces are passed over, so "01 PLAN VIEW" becomes
							// "01 Plan view".
							if (char.IsLetter(lower[i])) {
								return lower.Substring(0, i) + char.ToUpperInvariant(lower[i]) + lower.Substring(i + 1);
							}
						}
						return lower;
					}
				case LetterCase.Title: {
						var chars = s.ToLowerInvariant().ToCharArray();
						var capitalize = true;
						for (var i = 0; i < chars.Length; i++) {
							// A letter or digit that follows any other character starts a word. A
							// digit uses up the capital, so "3d view" becomes "3d View".
							if (char.IsLetter(chars[i]) || char.IsDigit(chars[i])) {
								if (capitalize) chars[i] = char.ToUpperInvariant(chars[i]);
								capitalize = false;
							}
							else {
								// An apostrophe does not start a new word, so "o'neil" becomes
								// "O'neil", not "O'Neil".
								capitalize = chars[i] != '\'';
							}
						}
						return new string(chars);
					}
				default: return s;
			}
		}
	}
}
