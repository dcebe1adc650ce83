// Stand-in for the SMTP server MainAgent's EmailHandler sends to: one conversation (RFC 5321
// subset), commands in and replies out until QUIT or the end of the stream.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Stubs.Smtp
{
    /// <summary>One SMTP conversation: commands in, replies out, until QUIT or the end of the stream.</summary>
    internal class SmtpSession
    {
        private readonly SmtpServer _server;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private string _user;
        private string _from;
        private List<string> _recipients = new List<string>();

        public SmtpSession(SmtpServer server, StreamReader reader, StreamWriter writer)
        {
            _server = server;
            _reader = reader;
            _writer = writer;
        }

        public async Task Run()
        {
            await _writer.WriteLineAsync("220 127.0.0.1 ESMTP stand-in ready");
            string line;
            while ((line = await _reader.ReadLineAsync()) != null)
            {
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (verb)
                {
                    case "EHLO":
                        Reset();
                        await _writer.WriteLineAsync("250-127.0.0.1 greets " + arg);
                        await _writer.WriteLineAsync("250 AUTH LOGIN PLAIN");
                        break;
                    case "HELO":
                        Reset();
                        await _writer.WriteLineAsync("250 127.0.0.1");
                        break;
                    case "AUTH":
                        await Auth(arg);
                        break;
                    case "MAIL":
                        if (_from != null)
                        {
                            await _writer.WriteLineAsync("503 5.5.1 Nested MAIL command");
                        }
                        else if ((_from = Address(arg, "FROM:")) == null)
                        {
                            await _writer.WriteLineAsync("501 5.5.4 Syntax: MAIL FROM:<address>");
                        }
                        else
                        {
                            await _writer.WriteLineAsync("250 2.1.0 OK");
                        }
                        break;
                    case "RCPT":
                        string recipient = Address(arg, "TO:");
                        if (_from == null)
                        {
                            await _writer.WriteLineAsync("503 5.5.1 Need MAIL first");
                        }
                        else if (recipient == null)
                        {
                            await _writer.WriteLineAsync("501 5.5.4 Syntax: RCPT TO:<address>");
                        }
                        else
                        {
                            _recipients.Add(recipient);
                            await _writer.WriteLineAsync("250 2.1.5 OK");
                        }
                        break;
                    case "DATA":
                        await Data();
                        break;
                    case "RSET":
                        Reset();
                        await _writer.WriteLineAsync("250 2.0.0 OK");
                        break;
                    case "NOOP":
                        await _writer.WriteLineAsync("250 2.0.0 OK");
                        break;
                    case "QUIT":
                        await _writer.WriteLineAsync("221 2.0.0 Bye");
                        return;
                    default:
                        await _writer.WriteLineAsync("502 5.5.2 Command not implemented");
                        break;
                }
            }
        }

        private void Reset()
        {
            _from = null;
            _recipients = new List<string>();
        }

        /// <summary>The address between angle brackets after the given keyword; parameters after it are ignored.</summary>
        private static string Address(string arg, string keyword)
        {
            if (!arg.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string rest = arg.Substring(keyword.Length).Trim();
            int close = rest.IndexOf('>');
            if (!rest.StartsWith("<") || close < 0)
            {
                return null;
            }
            return rest.Substring(1, close - 1);
        }

        private async Task Auth(string arg)
        {
            string[] parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            string initial = parts.Length > 1 ? parts[1] : null;
            string user;
            if (mechanism == "LOGIN")
            {
                // Prompts are base64 of "Username:" and "Password:".
                user = initial != null ? Decode(initial) : await Ask("VXNlcm5hbWU6");
                if (user != null && await Ask("UGFzc3dvcmQ6") == null)
                {
                    user = null;
                }
            }
            else if (mechanism == "PLAIN")
            {
                // authzid NUL authcid NUL password
                string response = initial != null ? Decode(initial) : await Ask("");
                string[] fields = response?.Split('\0');
                user = fields != null && fields.Length == 3 ? fields[1] : null;
            }
            else
            {
                await _writer.WriteLineAsync("504 5.5.4 Unrecognized authentication type");
                return;
            }
            if (user == null)
            {
                await _writer.WriteLineAsync("501 5.5.2 Cannot decode response");
                return;
            }
            _user = user;
            await _writer.WriteLineAsync("235 2.7.0 Authentication successful");
        }

        private async Task<string> Ask(string prompt)
        {
            await _writer.WriteLineAsync("334 " + prompt);
            string answer = await _reader.ReadLineAsync();
            return answer == null || answer == "*" ? null : Decode(answer);
        }

        private static string Decode(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private async Task Data()
        {
            if (_from == null || _recipients.Count == 0)
            {
                await _writer.WriteLineAsync("503 5.5.1 Need MAIL and RCPT first");
                return;
            }
            await _writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
            StringBuilder data = new StringBuilder();
            string line;
            while ((line = await _reader.ReadLineAsync()) != ".")
            {
                if (line == null)
                {
                    throw new IOException("Connection closed inside DATA");
                }
                // Dot-stuffing: a leading dot was doubled by the client.
                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            }
            SmtpMessage message = SmtpMessage.Parse(_from, _recipients, _user, data.ToString());
            int number = _server.Store(message);
            Reset();
            await _writer.WriteLineAsync("250 2.0.0 OK queued as " + number);
        }
    }
}
