// Stand-in for the SMTP server MainAgent sends to: one received message, with its Subject header
// and its body read back from the MIME form SmtpClient writes (RFC 5322 headers, RFC 2047
// encoded words, base64 or quoted-printable body).

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Smtp
{
    public class SmtpMessage
    {
        public DateTime Received { get; set; }

        /// <summary>The MAIL FROM address.</summary>
        public string From { get; set; }

        /// <summary>The RCPT TO addresses.</summary>
        public List<string> Recipients { get; set; }

        /// <summary>The user name given with AUTH, null when the client did not authenticate.</summary>
        public string User { get; set; }

        /// <summary>The message as sent after DATA, dot-stuffing removed, lines ending in CRLF.</summary>
        public string Data { get; set; }

        /// <summary>Header fields, unfolded, by name (case-insensitive); encoded words are left as sent.</summary>
        public Dictionary<string, string> Headers { get; set; }

        /// <summary>The Subject header, encoded words decoded.</summary>
        public string Subject { get; set; }

        /// <summary>The body, transfer encoding and charset decoded.</summary>
        public string Body { get; set; }

        /// <summary>The .eml file the message was written to, when the server has a folder.</summary>
        public string FilePath { get; set; }

        public static SmtpMessage Parse(string from, List<string> recipients, string user, string data)
        {
            SmtpMessage message = new SmtpMessage
            {
                Received = DateTime.Now,
                From = from,
                Recipients = recipients,
                User = user,
                Data = data,
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };

            int split = data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = split < 0 ? data : data.Substring(0, split);
            string body = split < 0 ? "" : data.Substring(split + 4);

            // Unfold: a line starting with white space continues the field above it.
            string name = null;
            foreach (string line in head.Split("\r\n"))
            {
                if (name != null && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    message.Headers[name] += line;
                }
                else if (line.IndexOf(':') > 0)
                {
                    name = line.Substring(0, line.IndexOf(':'));
                    message.Headers[name] = line.Substring(name.Length + 1).TrimStart();
                }
            }

            message.Subject = message.Headers.TryGetValue("Subject", out string subject) ? subject : null;
            message.Body = body;
            try
            {
                message.Subject = subject == null ? null : DecodeWords(subject);
                message.Body = DecodeBody(body, Header(message, "Content-Transfer-Encoding"), Header(message, "Content-Type"));
            }
            catch (FormatException)
            {
                // Badly encoded text is kept as sent.
            }
            return message;
        }

        private static string Header(SmtpMessage message, string name)
        {
            return message.Headers.TryGetValue(name, out string value) ? value.Trim() : "";
        }

        /// <summary>RFC 2047: =?charset?B|Q?text?=, white space between adjacent encoded words dropped.</summary>
        private static string DecodeWords(string value)
        {
            value = Regex.Replace(value, @"(\?=)\s+(=\?)", "$1$2");
            return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                Encoding encoding = GetEncoding(m.Groups[1].Value);
                if (m.Groups[2].Value.ToUpperInvariant() == "B")
                {
                    return encoding.GetString(Convert.FromBase64String(m.Groups[3].Value));
                }
                return encoding.GetString(QuotedPrintable(m.Groups[3].Value.Replace('_', ' ')));
            });
        }

        private static string DecodeBody(string body, string transferEncoding, string contentType)
        {
            // The CRLF before the terminating "." ends the last line, and SmtpClient ends the body
            // with a CRLF of its own: neither is part of the text.
            for (int i = 0; i < 2 && body.EndsWith("\r\n", StringComparison.Ordinal); i++)
            {
                body = body.Substring(0, body.Length - 2);
            }
            Match charset = Regex.Match(contentType, "charset=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            Encoding encoding = GetEncoding(charset.Success ? charset.Groups[1].Value : "us-ascii");
            switch (transferEncoding.ToLowerInvariant())
            {
                case "base64":
                    return encoding.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
                case "quoted-printable":
                    return encoding.GetString(QuotedPrintable(body.Replace("=\r\n", "")));
                default:
                    return body;
            }
        }

        private static byte[] QuotedPrintable(string text)
        {
            MemoryStream bytes = new MemoryStream();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.WriteByte(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    byte[] chars = Encoding.UTF8.GetBytes(text[i].ToString());
                    bytes.Write(chars, 0, chars.Length);
                }
            }
            return bytes.ToArray();
        }

        private static Encoding GetEncoding(string charset)
        {
            try
            {
                return Encoding.GetEncoding(charset.Trim());
            }
            catch (ArgumentException)
            {
                return Encoding.UTF8;
            }
        }
    }
}
