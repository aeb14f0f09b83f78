using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Tells which words read off an image are sensitive: e-mail addresses, IP addresses, card
    /// numbers (which may be split into groups of digits), the words after a password label and
    /// keys (known key prefixes, the word after a key label, or long random-looking tokens).
    /// </summary>
    public static class RedactHelper
    {
        private static readonly Regex Email = new Regex(@"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$");
        private static readonly Regex IPAddress = new Regex(@"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)(:\d{1,5})?(/\d{1,2})?$");
        private static readonly Regex KeyPrefix = new Regex(@"^((sk|pk|rk)[-_]([a-z]+[-_])?[A-Za-z0-9]{10,}|AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{20,}|xox[abpr]-[A-Za-z0-9\-]{10,}|AIza[0-9A-Za-z_\-]{30,})$");
        private static readonly Regex LongToken = new Regex(@"^(?=.*\d)(?=.*[A-Za-z])[A-Za-z0-9_\-+/=]{24,}$");
        private static readonly Regex PasswordLabel = new Regex(@"^(password|passwd|pwd|passcode|pin)$", RegexOptions.IgnoreCase);
        private static readonly Regex KeyLabel = new Regex(@"^(api[_\-]?key|secret|token|access[_\-]?key|secret[_\-]?key|client[_\-]?secret)$", RegexOptions.IgnoreCase);
        private static readonly Regex CardPart = new Regex(@"^\d[\d\-]*$");
        private static readonly char[] Punctuation = ",;()[]{}<>\"'".ToCharArray();
        private const string Assign = ":=";

        /// <summary>
        /// The sensitive words among the words of an image (given in reading order with their
        /// boxes); a card number split into groups gets one box over all of them.
        /// </summary>
        public static List<OCRInfo> FindSensitiveInfo(IList<string> words, IList<Rectangle> boxes)
        {
            var found = new List<OCRInfo>();
            var texts = words.Select(w => (w ?? "").Trim().Trim(Punctuation).TrimEnd('.')).ToList();
            for (int i = 0; i < texts.Count; i++)
            {
                string text = texts[i];
                if (text.Length == 0)
                    continue;

                // A label ("Password:", "api_key =") marks the next word of its line; a label
                // joined to its value ("password=secret") marks the word itself.
                int assign = text.IndexOfAny(Assign.ToCharArray());
                string label = assign < 0 ? text : text.Substring(0, assign);
                bool assigned = assign >= 0 || (i + 1 < texts.Count && texts[i + 1].Length > 0 && texts[i + 1].Trim(Assign.ToCharArray()).Length == 0);
                InfoType labelType = !assigned ? InfoType.None : PasswordLabel.IsMatch(label) ? InfoType.Password : KeyLabel.IsMatch(label) ? InfoType.APIKey : InfoType.None;
                if (labelType != InfoType.None)
                {
                    if (assign >= 0 && assign < text.Length - 1)
                    {
                        found.Add(new OCRInfo { Type = labelType, Coordinates = boxes[i] });
                        continue;
                    }
                    int next = i + 1;
                    while (next < texts.Count && texts[next].Trim(Assign.ToCharArray()).Length == 0 && SameLine(boxes[i], boxes[next]))
                        next++;
                    if (next < texts.Count && SameLine(boxes[i], boxes[next]))
                    {
                        found.Add(new OCRInfo { Type = labelType, Coordinates = boxes[next] });
                        i = next;
                    }
                    continue;
                }

                int cardEnd = CardNumberEnd(texts, boxes, i);
                if (cardEnd >= i)
                {
                    var box = boxes[i];
                    for (int j = i + 1; j <= cardEnd; j++)
                        box = Rectangle.Union(box, boxes[j]);
                    found.Add(new OCRInfo { Type = InfoType.CreditCard, Coordinates = box });
                    i = cardEnd;
                    continue;
                }

                InfoType type = GetInfoType(text);
                if (type != InfoType.None)
                    found.Add(new OCRInfo { Type = type, Coordinates = boxes[i] });
            }
            return found;
        }

        /// <summary>
        /// What a single word is: Email, IPAddress, APIKey or None.
        /// </summary>
        public static InfoType GetInfoType(string word)
        {
            if (Email.IsMatch(word))
                return InfoType.Email;
            if (IPAddress.IsMatch(word))
                return InfoType.IPAddress;
            if (KeyPrefix.IsMatch(word) || LongToken.IsMatch(word))
                return InfoType.APIKey;
            return InfoType.None;
        }

        /// <summary>
        /// The index of the last word of a card number starting at word start (up to five groups
        /// of digits on one line, 13 to 19 digits in all, passing the Luhn check), or -1.
        /// </summary>
        private static int CardNumberEnd(IList<string> texts, IList<Rectangle> boxes, int start)
        {
            string digits = "";
            int end = -1;
            for (int j = start; j < texts.Count && j < start + 5; j++)
            {
                if (!CardPart.IsMatch(texts[j]) || (j > start && !SameLine(boxes[start], boxes[j])))
                    break;
                digits += texts[j].Replace("-", "");
                if (digits.Length > 19)
                    break;
                if (digits.Length >= 13 && Luhn(digits))
                    end = j;
            }
            return end;
        }

        private static bool Luhn(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    d *= 2;
                    if (d > 9)
                        d -= 9;
                }
                sum += d;
            }
            return sum % 10 == 0;
        }

        private static bool SameLine(Rectangle a, Rectangle b)
        {
            double middleA = a.Top + a.Height / 2.0, middleB = b.Top + b.Height / 2.0;
            return System.Math.Abs(middleA - middleB) < System.Math.Max(a.Height, b.Height) / 2.0;
        }
    }
}
