# Stand-in for the HTTPS loyalty service that SelnorenClient (src/SelnorenClient.cs) calls; not part
# of the library. Only the routes the client calls, working on what they are sent; state lives in
# memory for one run. Port: LOYALTY_STUB_PORT (default 5443).
import json
import os
import re
import ssl
import threading
import time
import uuid
from decimal import Decimal, ROUND_HALF_UP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "loyalty-data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
CUSTOMERS = DATA["customers"]
ORDERS = {}  # id -> {"order": dict, "pos": bool, "customer": dict, "points": int, ...}
SETTINGS = {"qr": None}
HEARTBEATS = []
LOCK = threading.Lock()


class Fail(Exception):
    def __init__(self, status, description):
        super().__init__(description)
        self.status, self.description = status, description


def amount(order):
    total = Decimal(str(order.get("totalOriginal") or 0))
    if total > 0:
        return total
    return sum((Decimal(str(p.get("amount") or 0)) for p in order.get("purchases") or []), Decimal(0))


def record(order_id):
    if order_id not in ORDERS:
        raise Fail(404, "unknown order")
    return ORDERS[order_id]


def by_merchant_order_id(merchant_order_id):
    for rec in ORDERS.values():
        if rec["order"].get("merchantOrderId") == merchant_order_id:
            return rec
    raise Fail(404, "unknown order")


def store(order, pos=False, **extra):
    if not order.get("purchases"):
        raise Fail(400, "order has no purchases")
    order = dict(order, id=str(uuid.uuid4()), sessionCode=uuid.uuid4().hex[:8].upper(), orderStatus=0)
    order.update(extra)
    ORDERS[order["id"]] = dict(order=order, pos=pos, customer=None, points=0, reversed=Decimal(0),
                               reversedAll=False, refunded=Decimal(0))
    return order


def find_customer(body):
    phone, pass_id = body.get("phone"), body.get("passId", body.get("pass"))
    if not phone and pass_id in (None, ""):
        raise Fail(400, "phone or pass is required")
    for c in CUSTOMERS:
        if pass_id not in (None, "") and str(c["pass"]) == str(pass_id):
            return c
    for c in CUSTOMERS:
        if phone and c["phone"] == phone:
            return c
    raise Fail(404, "customer not found")


def view(rec):
    order, points = rec["order"], rec["points"]
    return {"id": order["id"], "externalId": order.get("merchantOrderId"), "purchases": order.get("purchases"),
            "posType": "POS", "totalOriginal": amount(order), "total": amount(order) - points,
            "pointCalcResult": {"total": points, "availablePoints": rec["customer"]["balance"] if rec["customer"] else 0,
                                "pointsAsDiscount": points, "pointRate": 1, "lines": []}}


def children(body):
    recs = [r for r in ORDERS.values() if r["pos"] and r["order"].get("parentOrderRef") == body.get("parentOrderRef")]
    if not recs:
        raise Fail(400, "no orders for parentOrderRef")
    return recs


def bound_customer(recs):
    if any(r["customer"] is None for r in recs):
        raise Fail(400, "no customer bound to the order")
    return recs[0]["customer"]


def check_points(points, customer):
    if points < 0 or points > customer["balance"]:
        raise Fail(400, "not enough points")


def close(rec, body):
    if rec["order"].get("orderStatus") == 1:
        raise Fail(409, "order already closed")
    rec["order"].update(paid=body.get("amount"), orderStatus=1)


def create_order(body, m):
    return store(body)


def create_pos_order(body, m):
    return {"orderId": store(body, pos=True)["id"]}


def paid_order(body, m):
    paid = Decimal(str(body.get("paid") or 0))
    return store(body, paid=paid if paid > 0 else amount(body), orderStatus=1)


def update_order(body, m):
    rec = record(m[1])
    rec["order"].update(body, id=m[1])
    return rec["order"]


def loyalty_calculation(body, m):
    before = amount(body)
    original = before * DATA["discountPercent"] / 100
    discount = original.quantize(Decimal("0.01"), rounding=ROUND_HALF_UP)
    line = {"description": "Discount %s%%" % DATA["discountPercent"], "discount": discount, "programId": 1}
    return {"discountCalcResult": {"discount": discount, "discountOriginal": original, "lines": [line]},
            "total": before - discount, "totalBeforeCalc": before}


def put_qr(body, m):
    if body.get("settingName") != "qr":
        raise Fail(400, "unknown setting")
    SETTINGS["qr"] = body.get("settingValue")
    return {"status": "OK"}


def fiscal_check_printed(body, m):
    rec = record(m[1])
    rec["order"]["fiscalCheckPrinted"] = True
    return rec["order"]


def close_order(body, m):
    rec = record(m[1])
    close(rec, body)
    return rec["order"]


def reverse(body, m):
    rec = by_merchant_order_id(body.get("merchantOrderId"))
    if rec["reversedAll"]:
        return {"status": "FAIL", "description": "order already reversed"}
    value, paid = Decimal(str(body.get("amount") or 0)), Decimal(str(rec["order"].get("paid") or 0))
    if value > paid - rec["reversed"]:
        return {"status": "FAIL", "description": "reverse exceeds paid amount"}
    rec["reversed"] += value
    rec["reversedAll"] = value == 0 or rec["reversed"] >= paid
    return {"status": "OK"}


def refund(body, m):
    rec = by_merchant_order_id(body.get("merchantOrderId"))
    value, paid = Decimal(str(body.get("amount") or 0)), Decimal(str(rec["order"].get("paid") or 0))
    if paid <= 0:
        return {"status": "FAIL", "description": "order is not paid"}
    if value > paid - rec["refunded"]:
        return {"status": "FAIL", "description": "refund exceeds paid amount"}
    rec["refunded"] += value
    return {"status": "OK"}


def bind_customer(body, m):
    rec = record(m[1])
    rec["customer"] = find_customer(body)
    return view(rec)


def multi_bind(body, m):
    recs = children(body)
    customer = find_customer(body)
    for rec in recs:
        rec["customer"] = customer
    return {"orders": [view(r) for r in recs]}


def points_recalculate(body, m):
    rec = record(m[1])
    points = body.get("points") or 0
    check_points(points, bound_customer([rec]))
    if points > amount(rec["order"]):
        raise Fail(400, "points exceed order total")
    rec["points"] = points
    return view(rec)


def multi_calculation(body, m):
    recs = children(body)
    left = body.get("points") or 0
    check_points(left, bound_customer(recs))
    for rec in recs:
        rec["points"] = int(min(Decimal(left), amount(rec["order"])))
        left -= rec["points"]
    return {"orders": [view(r) for r in recs]}


def mark_closed(body, m):
    rec = record(m[1])
    close(rec, body)
    if rec["customer"]:
        rec["customer"]["balance"] -= rec["points"]
    return view(rec)


def customer_profile(body, m):
    c = find_customer(body)
    return {"name": c["name"], "balance": c["balance"], "phone": c["phone"]}


ROUTES = [
    ("POST", r"/orders", create_order),
    ("POST", r"/pos-orders", create_pos_order),
    ("GET", r"/orders", lambda body, m: [r["order"] for r in ORDERS.values()]),
    ("GET", r"/orders/([^/]+)", lambda body, m: record(m[1])["order"]),
    ("PUT", r"/orders/([^/]+)", update_order),
    ("POST", r"/paid-orders", paid_order),
    ("POST", r"/loyalty-calculations", loyalty_calculation),
    ("GET", r"/merchant-settings/qr", lambda body, m: {"value": SETTINGS["qr"]}),
    ("PUT", r"/merchant-settings/qr", put_qr),
    ("POST", r"/orders/([^/]+)/actions/fiscal-check-printed", fiscal_check_printed),
    ("POST", r"/orders/([^/]+)/actions/close", close_order),
    ("POST", r"/reverses/", reverse),
    ("POST", r"/refunds/", refund),
    ("POST", r"/pos-orders/([^/]+)/customer-bindings", bind_customer),
    ("POST", r"/customer-multi-bindings", multi_bind),
    ("POST", r"/pos-orders/([^/]+)/actions/points-recalculate", points_recalculate),
    ("POST", r"/loyalty-multi-calculations", multi_calculation),
    ("POST", r"/pos-orders/([^/]+)/actions/mark-as-closed", mark_closed),
    ("GET", r"/customer-profile", customer_profile),
]


class Handler(BaseHTTPRequestHandler):
    def handle_any(self):
        print(self.command, self.path, flush=True)
        path, _, query = self.path.partition("?")
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            if self.headers.get("Authorization", "")[len("Bearer"):].strip() == "":
                raise Fail(401, "unauthorized")
            if self.command == "GET":
                body = {k: v[0] for k, v in parse_qs(query).items()}
            else:
                body = json.loads(raw, parse_float=Decimal) if raw.strip() else {}
            with LOCK:
                if self.command == "PUT" and path == "/heartbeat/":
                    version = self.headers.get("plugin-version")
                    HEARTBEATS.append((version, time.time()))
                    print("heartbeat %s" % version, flush=True)
                    self.reply(200, {"status": "OK"})
                    return
                for method, pattern, action in ROUTES:
                    m = re.fullmatch(pattern, path)
                    if m and method == self.command:
                        self.reply(200, action(body, m))
                        return
            raise Fail(404, "unknown route")
        except Fail as e:
            self.reply(e.status, {"description": e.description})

    do_GET = do_POST = do_PUT = handle_any

    def reply(self, status, payload):
        data = json.dumps(payload, default=float).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("LOYALTY_STUB_PORT", "5443"))
    server = ThreadingHTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("loyalty stand-in on https://localhost:%d" % port, flush=True)
    server.serve_forever()
