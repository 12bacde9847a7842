#!/usr/bin/env python3
"""Desktop-tool stand-in: the desktop program that changes the backup time is not part of this
repository. Like it, this sends the line SAATI_GUNCELLE to the service's named pipe, so the service
recalculates its wait. On Linux .NET serves a named pipe as the Unix socket CoreFxPipe_<name> in
the temporary folder.
"""
import os
import socket
import tempfile

PIPE = os.path.join(tempfile.gettempdir(), "CoreFxPipe_ElmenexYedeklemeZamanlayiciKontrolcusu")

with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as pipe:
    pipe.connect(PIPE)
    pipe.sendall(b"SAATI_GUNCELLE\n")
print("SAATI_GUNCELLE gönderildi: " + PIPE)
