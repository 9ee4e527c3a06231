// Ticks an ingredient as at home; the ticks are kept in localStorage on this device.
var home = JSON.parse(localStorage.getItem("pantry") || "[]");
document.querySelectorAll("li").forEach(function (item) {
  item.classList.toggle("home", home.indexOf(item.textContent) >= 0);
  item.addEventListener("click", function () {
    item.classList.toggle("home");
    home = [].map.call(document.querySelectorAll("li.home"), function (ticked) { return ticked.textContent; });
    localStorage.setItem("pantry", JSON.stringify(home));
  });
});
