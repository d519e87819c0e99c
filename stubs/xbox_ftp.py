#!/usr/bin/python3
r"""Stand-in for the FTP server of an Xbox, a device that these machines lack.

Serves FOLDER on 127.0.0.1:PORT to user "xbox", password "xbox", with pyftpdlib
(Debian's python3-pyftpdlib), and adds what the Xbox's server answers beyond plain FTP:
SITE FREEROOTSPACEDISABLE, and SITE BOOST, which succeeds only with --boost.
--syst sets the text of the SYST reply.

Boost upload: after "SITE BOOST START UPLOAD n", the next n lines on the control
connection are entries, "D,folder" (with "\" between names below the first) or
"F,name,size". The reply "227 ... (h1,h2,h3,h4,p1,p2)." names the port that takes the
bytes of all the files back to back, in list order; each file goes into the folder of
the last D entry before it, and "226" follows once the last file is in. ABOR before
that ends the boost upload with "426", then answers as for any ABOR.

    /usr/bin/python3 stubs/xbox_ftp.py FOLDER PORT [--syst TEXT] [--boost]
"""
import argparse
import logging
import os
import socket

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, proto_cmds
from pyftpdlib.ioloop import Acceptor, AsyncChat
from pyftpdlib.servers import FTPServer


class BoostData(AsyncChat):
    """Writes the files of a boost upload as their bytes arrive."""

    def __init__(self, sock, handler, entries):
        AsyncChat.__init__(self, sock, handler.ioloop)
        self.set_terminator(None)
        self.handler, self.files = handler, []
        handler.boost_data = self
        folder = handler.fs.root
        for entry in entries:
            kind, rest = entry.split(",", 1)
            if kind == "D":
                folder = handler.fs.ftp2fs(rest.replace("\\", "/"))
                os.makedirs(folder, exist_ok=True)
            else:
                name, size = rest.rsplit(",", 1)
                self.files.append((os.path.join(folder, name), int(size)))
        self.next_file()

    def next_file(self):
        while self.files:
            path, self.left = self.files.pop(0)
            self.out = open(path, "wb")
            if self.left:
                return
            self.out.close()
        self.out = None
        self.handler.respond("226 Boost upload complete.")

    def collect_incoming_data(self, data):
        while data and self.out:
            part, data = data[:self.left], data[self.left:]
            self.out.write(part)
            self.left -= len(part)
            if not self.left:
                self.out.close()
                self.next_file()

    def handle_close(self):
        if self.out:
            self.out.close()
            self.out = None
        self.close()


class BoostPort(Acceptor):
    """The port that takes the bytes of one boost upload."""

    def __init__(self, handler, entries):
        Acceptor.__init__(self, ioloop=handler.ioloop)
        self.handler, self.entries = handler, entries
        self.create_socket(socket.AF_INET, socket.SOCK_STREAM)
        self.bind((handler.socket.getsockname()[0], 0))
        self.listen(1)

    def handle_accepted(self, sock, addr):
        BoostData(sock, self.handler, self.entries)
        self.close()


class XboxHandler(FTPHandler):
    # Over 75 characters, so that pyftpdlib greets in two lines, as some Xbox servers do.
    banner = "Xbox FTP stand-in (stubs/xbox_ftp.py): one folder, for user xbox with password xbox."
    syst = "UNIX Type: L8"
    boost = False
    boost_data = None
    entries_left = 0
    proto_cmds = dict(proto_cmds)
    proto_cmds["SITE FREEROOTSPACEDISABLE"] = dict(
        perm=None, auth=True, arg=False, help="Syntax: SITE FREEROOTSPACEDISABLE.")
    proto_cmds["SITE BOOST"] = dict(
        perm=None, auth=True, arg=True,
        help="Syntax: SITE BOOST SUPPORTED | START UPLOAD <SP> entries.")

    def ftp_SYST(self, line):
        self.respond("215 " + self.syst)

    def ftp_SITE_FREEROOTSPACEDISABLE(self, line):
        self.respond("200 Free root space disabled.")

    def ftp_SITE_BOOST(self, line):
        words = line.upper().split()
        if not self.boost:
            self.respond("502 Boost mode not supported.")
        elif words[:2] == ["START", "UPLOAD"]:
            self.entries, self.entries_left = [], int(words[2])
            self.respond("200 Send the %d entries." % self.entries_left)
        else:
            self.respond("200 Boost mode supported.")

    def ftp_ABOR(self, line):
        if self.boost_data and self.boost_data.out:
            self.boost_data.handle_close()
            self.respond("426 Boost upload aborted.")
        FTPHandler.ftp_ABOR(self, line)

    def found_terminator(self):
        if not self.entries_left:
            return FTPHandler.found_terminator(self)
        self.entries.append(self.decode(b"".join(self._in_buffer)))
        self._in_buffer, self._in_buffer_len = [], 0
        self.entries_left -= 1
        if not self.entries_left:
            ip, port = BoostPort(self, self.entries).socket.getsockname()
            self.respond("227 Boost data port (%s,%d,%d)." % (ip.replace(".", ","), port >> 8, port & 255))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("folder")
    parser.add_argument("port", type=int)
    parser.add_argument("--syst", default=XboxHandler.syst)
    parser.add_argument("--boost", action="store_true")
    args = parser.parse_args()
    logging.basicConfig(level=logging.WARNING)
    authorizer = DummyAuthorizer()
    authorizer.add_user("xbox", "xbox", args.folder, perm="elradfmwMT")
    XboxHandler.authorizer = authorizer
    XboxHandler.syst = args.syst
    XboxHandler.boost = args.boost
    FTPServer(("127.0.0.1", args.port), XboxHandler).serve_forever()


if __name__ == "__main__":
    main()
