#!/usr/bin/python3
"""Stand-in for the FTP server of an Xbox, a device that these machines lack.

Serves FOLDER on 127.0.0.1:PORT to user "xbox", password "xbox", with pyftpdlib
(Debian's python3-pyftpdlib), and adds what the Xbox's server answers beyond plain FTP:
SITE FREEROOTSPACEDISABLE, and SITE BOOST, which succeeds only with --boost.
--syst sets the text of the SYST reply.

    /usr/bin/python3 stubs/xbox_ftp.py FOLDER PORT [--syst TEXT] [--boost]
"""
import argparse
import logging

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, proto_cmds
from pyftpdlib.servers import FTPServer


class XboxHandler(FTPHandler):
    syst = "UNIX Type: L8"
    boost = False
    proto_cmds = dict(proto_cmds)
    proto_cmds["SITE FREEROOTSPACEDISABLE"] = dict(
        perm=None, auth=True, arg=False, help="Syntax: SITE FREEROOTSPACEDISABLE.")
    proto_cmds["SITE BOOST"] = dict(
        perm="w", auth=True, arg=True, help="Syntax: SITE BOOST SUPPORTED.")

    def ftp_SYST(self, line):
        self.respond("215 " + self.syst)

    def ftp_SITE_FREEROOTSPACEDISABLE(self, line):
        self.respond("200 Free root space disabled.")

    def ftp_SITE_BOOST(self, line):
        if not self.boost:
            self.respond("502 Boost mode not supported.")
        else:
            self.respond("200 Boost mode supported.")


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
