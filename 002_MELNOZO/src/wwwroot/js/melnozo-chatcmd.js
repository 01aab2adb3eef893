/* Chitchatter room page (/public/{room}): its message box stays hidden (body[data-melnozo-hide],
   see the server's chat CSS) until Enter opens it (.ov-chat-open); Esc or a sent line closes it.
   A line that is a slash command (melnozo-player-command.js) runs instead of going to the room,
   and its reply shows above the box. */
(function () {
  if (window.__melnozoChatCmd) return; window.__melnozoChatCmd = true;
  var BOX = 'textarea[placeholder="Your message"]';
  function open(on) {
    document.body.classList.toggle("ov-chat-open", on);
    var t = document.querySelector(BOX);
    if (t) { if (on) t.focus(); else t.blur(); }
  }
  function reply(text, kind) {
    var d = document.getElementById("melnozo-cmd-reply");
    if (!d) {
      d = document.createElement("div");
      d.id = "melnozo-cmd-reply";
      d.style.cssText = "position:fixed;left:8px;right:8px;bottom:56px;z-index:9999;white-space:pre-wrap;font:20px \"CWO Small\",monospace;"
        + "text-shadow:-2px 0 0 #000,2px 0 0 #000,0 -2px 0 #000,0 2px 0 #000";
      document.body.appendChild(d);
    }
    d.style.color = kind === "err" ? "#ff9b9b" : "#4fc3ff";
    d.textContent = text;
  }
  document.addEventListener("DOMContentLoaded", function () { document.body.setAttribute("data-melnozo-hide", ""); });
  // Capture phase: this runs before chitchatter's own Enter handler sends the line.
  document.addEventListener("keydown", function (ev) {
    var t = ev.target;
    if (t && t.matches && t.matches(BOX)) {
      if (ev.key === "Escape") { open(false); return; }
      if (ev.key !== "Enter" || ev.shiftKey) return;
      if (window.melnozoPlayerCommand && window.melnozoPlayerCommand(t.value, reply)) {
        ev.preventDefault(); ev.stopPropagation();
        // The box is a React input: set its value through the native setter and tell React.
        Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype, "value").set.call(t, "");
        t.dispatchEvent(new Event("input", { bubbles: true }));
      }
      setTimeout(function () { open(false); }, 0);
    } else if (ev.key === "Enter" && document.body.hasAttribute("data-melnozo-hide")) { ev.preventDefault(); open(true); }
  }, true);
})();
