#!/usr/bin/env python3
"""Stand-in for the mail server that sends the account verification mail.

A small SMTP server on 127.0.0.1:2525 (App.config's mailSettings point at it). It answers the
SMTP dialogue and keeps each message it receives as a file in stubs/mailbox/ (or the folder
given as the first argument), named by the time it came in, where a test or a person reads it.
Nothing is sent on.
"""
import os, socketserver, sys, time

MAILBOX = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "mailbox")


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 localhost SMTP stand-in")
        sender, recipients = "", []
        for raw in self.rfile:
            command = raw.decode("utf-8", "replace").strip()
            verb = command[:4].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 localhost")
            elif verb == "MAIL":
                sender, recipients = command[10:].strip(), []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(command[8:].strip())
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                for line in self.rfile:
                    if line.rstrip(b"\r\n") == b".":
                        break
                    lines.append(line[1:] if line.startswith(b"..") else line)
                self.store(sender, recipients, b"".join(lines))
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            elif verb in ("RSET", "NOOP"):
                self.reply("250 OK")
            else:
                self.reply("502 Command not implemented")

    def store(self, sender, recipients, data):
        os.makedirs(MAILBOX, exist_ok=True)
        name = os.path.join(MAILBOX, "%.6f.eml" % time.time())
        with open(name, "wb") as f:
            f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (sender, ", ".join(recipients))).encode())
            f.write(data)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    Server(("127.0.0.1", 2525), Session).serve_forever()
