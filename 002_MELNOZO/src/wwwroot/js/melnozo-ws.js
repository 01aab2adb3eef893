/* Chat client of /overlay (OverlayLayout) and /chat. A ticket from /api/plus/ws-ticket for the
   realm (#ov-realm's data-realm on /overlay, ?realm= on /chat) opens the chat server's wsUrl
   with ?ticket= (and &lobby=1 from /chat, the panel's chat tab). JSON messages:
     sent      {type:"chat", text}
     received  {type:"chat", uid, name, realm, text, ts}
               {type:"roster", users:[{uid, name, realm, lobby}]}
   Blazor re-creates the overlay's elements when its circuit starts: elements are looked up by
   id whenever used, the lines are kept here and painted again into a new log, and events are
   delegated from the document. Enter opens the input, Esc closes it, Tab shows the roster. */
(function () {
  if (window.__melnozoWsJs) return; window.__melnozoWsJs = true;
  var ui = location.pathname === "/chat";
  var lines = [], peers = [], friends = {}, me = { uid: "", name: "" }, ws = null, retry = 0;
  var status = "starting…", mode = "WORLD";
  function el(id) { return document.getElementById(id); }
  function esc(s) { return String(s).replace(/[&<>"]/g, function (c) { return { "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" }[c]; }); }
  function json(r) { if (!r.ok) throw new Error("HTTP " + r.status); return r.json(); }
  // omega-us-* is US, the custom server (or ?realm=test) is TEST, anything else EU.
  function realm() {
    var e = el("ov-realm");
    var r = ((e && e.getAttribute("data-realm")) || new URLSearchParams(location.search).get("realm") || "").toLowerCase();
    return r === "test" || r.indexOf("custom") >= 0 ? "test" : r === "us" || r.indexOf("-us-") >= 0 ? "us" : "eu";
  }
  function text(id, t) { var e = el(id); if (e && e.textContent !== t) e.textContent = t; }
  function paintLog(force) {
    var log = el("ov-chat-log");
    if (!log || (!force && log.childElementCount === lines.length)) return;
    log.innerHTML = lines.join("");
    log.scrollTop = log.scrollHeight;
  }
  function paint() {
    paintLog(false);
    var n = String(peers.length);
    text("ov-chat-mode", mode); text("ov-chat-count", n); text("ov-roster-count", n);
    text("ov-peer-count", "Online — " + n); text("ov-chat-status", status); text("ov-nick", me.name);
    var list = el("ov-roster-list"), h = peers.map(function (u) {
      return '<div class="ov-rrow' + (u.lobby ? " ov-lobby" : "") + '"><span' + (friends[u.uid] ? ' class="ov-mutual"' : "") + ">"
        + esc(u.name) + '</span><span class="ov-rrealm">' + esc(String(u.realm).toUpperCase()) + "</span></div>";
    }).join("");
    if (list && list.__h !== h) { list.innerHTML = h; list.__h = h; }
  }
  function add(cls, html) {
    lines.push('<div class="ov-row' + cls + '">' + html + "</div>");
    if (lines.length > 200) lines.shift();
    paintLog(true);
  }
  function say(t, kind) {
    add(kind === "pos" ? " ov-posline" : "", '<span class="' + (kind === "pos" ? "ov-t" : kind === "err" ? "ov-err" : "ov-sys") + '">' + esc(t) + "</span>");
  }
  function send(t) {
    if (ws && ws.readyState === 1) { ws.send(JSON.stringify({ type: "chat", text: t })); return; }
    say("not connected: " + status, "err");
  }
  function again(why) {
    status = why + " - retrying"; paint();
    setTimeout(connect, Math.min(30000, 2000 * ++retry));
  }
  function connect() {
    status = "connecting…"; paint();
    fetch("/api/plus/chat-info", { cache: "no-store" }).then(json).then(function (info) {
      if (!info.enabled) { status = "chat off"; paint(); return; }
      return fetch("/api/plus/ws-ticket?realm=" + realm() + (ui ? "&role=ui" : ""), { cache: "no-store" }).then(json).then(function (t) {
        if (!t.ok || !t.ticket) throw new Error(t.error || "no ticket");
        me = { uid: t.uid, name: t.name };
        mode = "WORLD · " + t.realm.toUpperCase();
        var url = t.wsUrl + (t.wsUrl.indexOf("?") < 0 ? "?" : "&") + "ticket=" + encodeURIComponent(t.ticket) + (ui ? "&lobby=1" : "");
        var s = ws = new WebSocket(url);
        s.onopen = function () { retry = 0; status = "online"; paint(); };
        s.onmessage = function (ev) {
          var m; try { m = JSON.parse(ev.data); } catch (e) { return; }
          if (m.type === "chat")
            add("", '<span class="ov-n' + (m.uid === me.uid ? " ov-me" : "") + '">' + esc(m.name) + ':</span> <span class="ov-t">' + esc(m.text) + "</span>");
          else if (m.type === "roster") { peers = window.melnozoChatPeers = m.users || []; paint(); }
        };
        s.onclose = function () { if (ws === s) { ws = null; peers = []; again("disconnected"); } };
      });
    }).catch(function (e) { again(e.message); });
  }
  function input(on) {
    var w = el("ov-chat-inputwrap"), i = el("ov-chat-input");
    if (!w || !i) return;
    w.style.display = on ? "block" : "";
    if (on) { i.focus({ preventScroll: true }); return; }
    i.value = "";
    if (getComputedStyle(w).display === "none") i.blur();
  }
  document.addEventListener("keydown", function (ev) {
    var t = ev.target, inInput = t && t.id === "ov-chat-input";
    if (inInput && ev.key === "Enter") {
      ev.preventDefault();
      var s = t.value.trim();
      if (s && !(window.melnozoPlayerCommand && window.melnozoPlayerCommand(s, say))) send(s);
      input(false);
    } else if (inInput && ev.key === "Escape") { ev.preventDefault(); input(false); }
    else if (ev.key === "Enter" && !(t && /^(INPUT|TEXTAREA)$/.test(t.tagName))) { ev.preventDefault(); input(true); }
    else if (ev.key === "Tab") {
      ev.preventDefault();
      var r = el("ov-roster");
      if (r) r.style.display = r.style.display === "none" ? "" : "none";
    }
  });
  // The model picker announces a switch to the room; the pane shows it without taking focus.
  window.melnozoChatAnnounce = function (t) { if (ws && ws.readyState === 1) send(t); else say(t, "sys"); paintLog(true); };
  fetch("/api/plus/social", { cache: "no-store" }).then(json).then(function (j) {
    (j.friends || []).forEach(function (f) { friends[f.uid] = true; }); paint();
  }).catch(function () { });
  setInterval(paint, 1000);
  connect();
})();
