/* Slash commands typed in a chat input (/overlay, /chat and the chitchatter room page). Each goes
   to the MELNOZO endpoint that forwards it to the panel; the reply comes back through
   print(text, kind), kind "sys", "err" or "pos". window.melnozoPlayerCommand(line, print) is
   true when the line was a command and must not be sent to the chat. */
(function () {
  if (window.melnozoPlayerCommand) return;
  var USAGE = "/pos, /tp X Y Z, /max, /items N, /class 1-4, /day, /night, /name NAME, /warps, /addwarp NAME, "
    + "/delwarp NAME, /origins, /origin HEX, /originadd HEX, /friend NAME, /seed [SPEC]";
  var CWO = { "X-CWO-Command": "1" };
  function call(method, path, body, headers) {
    var h = headers || {};
    if (body !== undefined) h["content-type"] = "application/json";
    return fetch(path, { method: method, headers: h, cache: "no-store", body: body === undefined ? undefined : JSON.stringify(body) })
      .then(function (r) {
        return r.text().then(function (t) {
          var j = null;
          try { j = t ? JSON.parse(t) : {}; } catch (e) { }
          if (!j || (!r.ok && !j.error)) throw new Error("HTTP " + r.status);
          return j;
        });
      });
  }
  function xyz(p) { return "X: " + Math.trunc(p.x) + " Y: " + Math.trunc(p.y) + " Z: " + Math.trunc(p.z); }
  // The reply's plain fields, e.g. "name home · x 10 · y 20 · z 30 · count 1".
  function fields(j) {
    var s = [];
    for (var k in j) if (k !== "ok" && j[k] !== null && typeof j[k] !== "object") s.push(k + " " + j[k]);
    return s.join(" · ") || "done";
  }
  window.melnozoPlayerCommand = function (line, print) {
    var m = /^\/(\S+)\s*(.*)$/.exec((line || "").trim());
    if (!m) return false;
    var cmd = m[1].toLowerCase(), arg = m[2].trim(), a = arg.split(/\s+/), p, key = null;
    switch (cmd) {
      case "pos": p = call("GET", "/api/plus/pos"); break;
      case "tp":
        if (a.length !== 3 || a.some(function (v) { return isNaN(parseFloat(v)); })) { print("usage: /tp X Y Z", "err"); return true; }
        p = call("POST", "/api/plus/teleport", { x: parseFloat(a[0]), y: parseFloat(a[1]), z: parseFloat(a[2]) });
        break;
      case "max": p = call("POST", "/api/plus/max", undefined, CWO); break;
      case "items":
        if (!/^[1-9]\d*$/.test(arg)) { print("usage: /items N", "err"); return true; }
        p = call("POST", "/api/plus/items/" + arg, undefined, CWO);
        break;
      case "class":
        if (!/^[1-4]$/.test(arg)) { print("usage: /class 1-4", "err"); return true; }
        p = call("POST", "/api/plus/class/" + arg, undefined, CWO);
        break;
      case "day": case "night": p = call("POST", "/api/plus/daylight/" + cmd); break;
      case "name": p = call("POST", "/api/plus/name", { name: arg }); break;
      case "warps": p = call("GET", "/api/plus/warps"); key = "warps"; break;
      case "addwarp": p = call("POST", "/api/plus/warps/add", { name: arg }); break;
      case "delwarp": p = call("POST", "/api/plus/warps/del", { name: arg }); break;
      case "origins": p = call("GET", "/api/plus/origins"); key = "origins"; break;
      case "origin": p = call("GET", "/api/plus/origins/lookup?value=" + encodeURIComponent(arg)); break;
      case "originadd": p = call("POST", "/api/plus/origins/add", { name: arg }); break;
      case "friend":
        // The uid of a player is known from the chat roster (melnozo-ws.js).
        var peer = (window.melnozoChatPeers || []).filter(function (u) { return u.name.toLowerCase() === arg.toLowerCase(); })[0];
        p = call("POST", "/api/plus/friend", { uid: peer ? peer.uid : "", name: arg });
        break;
      case "seed": p = arg ? call("POST", "/api/plus/seed", { seed: arg }) : call("GET", "/api/plus/seed"); break;
      default: print("unknown command /" + cmd + " - commands: " + USAGE, "err"); return true;
    }
    p.then(function (j) {
      if (j.ok === false) print("/" + cmd + ": " + (j.error || "failed"), "err");
      else if (cmd === "pos") print(xyz(j), "pos");
      else if (key) {
        var list = j[key] || [];
        print("/" + cmd + ": " + list.length, "sys");
        list.forEach(function (e) { print((e.name || e.value) + "  " + xyz(e), "pos"); });
      }
      else print("/" + cmd + ": " + fields(j), "sys");
    }).catch(function (e) { print("/" + cmd + ": " + e.message, "err"); });
    return true;
  };
})();
