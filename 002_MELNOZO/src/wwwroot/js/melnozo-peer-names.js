/* window.__melnozoPeerName(userId): the "Adjective Animal" name chitchatter generates for a peer id,
   from the npm package fun-animal-names, which the build embeds as /js/fun-animal-names.js (its
   CommonJS build). It loads synchronously, so the name is there when the page's script asks. */
(function () {
  var x = new XMLHttpRequest(), m = {};
  x.open("GET", "/js/fun-animal-names.js", false);
  x.send();
  new Function("exports", x.responseText)(m);
  window.__melnozoPeerName = function (userId) { return m.funAnimalName(String(userId)); };
})();
