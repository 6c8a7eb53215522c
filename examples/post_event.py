#!/usr/bin/env python3
"""Sends one "Print" event through the Pusher service, as the point of sale's back end does.

    python3 examples/post_event.py DOCUMENT.json TYPE [SERVICE] [CHANNEL]

DOCUMENT.json is the document that ClassDocs.parseData reads for TYPE (Precuenta, Cuenta, Order,
Order-Rapida, Cierre-Caja, Apertura-Caja or Movimiento-Caja). It travels raw-deflated and in
base64 inside the event's {"data", "domain", "type"}. SERVICE defaults to the stand-in service at
http://127.0.0.1:6001, CHANNEL to PrintPos-<Domain>-<PrintUuid> of src/App.config.
"""
import base64, json, sys, urllib.request, zlib

document, event_type = sys.argv[1], sys.argv[2]
service = sys.argv[3] if len(sys.argv) > 3 else "http://127.0.0.1:6001"
channel = sys.argv[4] if len(sys.argv) > 4 else "PrintPos-demo-caja-1"

deflate = zlib.compressobj(9, zlib.DEFLATED, -15)
with open(document, "rb") as f:
    body = deflate.compress(f.read()) + deflate.flush()
data = json.dumps({"data": base64.b64encode(body).decode(), "domain": "demo", "type": event_type})
request = urllib.request.Request(service + "/apps/1/events", method="POST", headers={"Content-Type": "application/json"},
                                 data=json.dumps({"name": "Print", "channel": channel, "data": data}).encode())
urllib.request.urlopen(request, timeout=10).read()
