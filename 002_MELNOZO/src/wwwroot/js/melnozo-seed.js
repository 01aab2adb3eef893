/* The seed pages (/seedpreview, /seedpreview3d, /voxelworld): show what GET /api/seed answers and
   post a seed spec to POST /api/seed {seed}, the same-origin twins of the panel's. */
(function () {
  function el(id) { return document.getElementById(id); }
  function show(id, req) {
    return req.then(function (r) {
      return r.text().then(function (t) { try { return JSON.stringify(JSON.parse(t), null, 1); } catch (e) { return "HTTP " + r.status; } });
    }).catch(function (e) { return String(e); }).then(function (t) { el(id).textContent = t; });
  }
  function load() { return show("seed-info", fetch("/api/seed", { cache: "no-store" })); }
  el("seed-form").addEventListener("submit", function (ev) {
    ev.preventDefault();
    show("seed-reply", fetch("/api/seed", {
      method: "POST", headers: { "content-type": "application/json" },
      body: JSON.stringify({ seed: el("seed-spec").value.trim() })
    })).then(load);
  });
  load();
})();
