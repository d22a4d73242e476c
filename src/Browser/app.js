"use strict";
var csrf = "", competition = null, participant = null;
function $(id) { return document.getElementById(id); }
function show(text) { $("message").textContent = text || ""; }
function api(method, path, body) {
  var options = { method: method, credentials: "same-origin", headers: {} };
  if (method === "POST") {
    options.headers["Content-Type"] = "application/json";
    options.headers["X-W-CSRF"] = csrf;
    options.body = JSON.stringify(body || {});
  }
  return fetch(path, options).then(function (r) { return r.json(); }).then(function (data) {
    if (data.csrf) csrf = data.csrf;
    if (data.ok === false) throw new Error(data.message);
    return data;
  });
}
function browserId() {
  var id = localStorage.getItem("w-browser-id");
  if (!id) {
    var bytes = new Uint8Array(16);
    crypto.getRandomValues(bytes);
    id = Array.prototype.map.call(bytes, function (b) { return ("0" + b.toString(16)).slice(-2); }).join("");
    localStorage.setItem("w-browser-id", id);
  }
  return id;
}
function fill(select, items, text) {
  select.innerHTML = "<option value=''>—</option>";
  items.forEach(function (item) {
    var option = document.createElement("option");
    option.value = item.Id;
    option.textContent = text(item);
    select.appendChild(option);
  });
}
function loadState() {
  return api("GET", "/api/state").then(function (data) {
    fill($("competition"), data.competitions, function (c) { return c.Date + " · " + c.Name; });
    $("login").hidden = true;
    $("work").hidden = false;
  });
}
function showParticipant() {
  var series = $("series");
  series.innerHTML = "";
  for (var i = 0; i < competition.SeriesCount; i++) {
    var label = document.createElement("label");
    label.textContent = "Serie " + (i + 1) + " ";
    var input = document.createElement("input");
    input.type = "number"; input.step = "any"; input.min = "0";
    input.value = participant.SeriesValues && participant.SeriesValues[i] != null ? participant.SeriesValues[i] : "";
    label.appendChild(input);
    series.appendChild(label);
  }
  $("result").hidden = false;
}
$("login").addEventListener("submit", function (e) {
  e.preventDefault();
  api("POST", "/api/login", { name: $("name").value, code: $("code").value, installationId: browserId() })
    .then(function (data) { show(data.message); return loadState(); })
    .catch(function (error) { show(error.message); });
});
$("competition").addEventListener("change", function () {
  $("result").hidden = true;
  participant = null;
  api("GET", "/api/competition?id=" + encodeURIComponent(this.value)).then(function (data) {
    competition = data.competition;
    fill($("participant"), competition.Participants, function (p) { return p.StartNumber + " · " + p.FullName; });
  }).catch(function (error) { show(error.message); });
});
$("participant").addEventListener("change", function () {
  var previous = participant;
  var id = this.value;
  $("result").hidden = true;
  (previous ? api("POST", "/api/unlock", { competitionId: competition.Id, participantId: previous.Id }) : Promise.resolve())
    .then(function () { return api("POST", "/api/lock", { competitionId: competition.Id, participantId: id }); })
    .then(function (data) { participant = data.participant; show(data.message); showParticipant(); })
    .catch(function (error) { participant = null; show(error.message); });
});
$("result").addEventListener("submit", function (e) {
  e.preventDefault();
  var values = Array.prototype.map.call($("series").querySelectorAll("input"), function (input) { return Number(input.value || 0); });
  api("POST", "/api/save", {
    CompetitionId: competition.Id, ParticipantId: participant.Id, ExpectedRevision: participant.Revision, SeriesValues: values,
    HasTotalCorrection: participant.HasTotalCorrection, CorrectedTotal: participant.CorrectedTotal, TotalCorrectionReason: participant.TotalCorrectionReason,
    TieDistanceMm: participant.TieDistanceMm, TieDistanceEntered: participant.TieDistanceEntered, ManualPriority: participant.ManualPriority, Note: participant.Note
  }).then(function (data) {
    competition = data.competition;
    participant = competition.Participants.filter(function (p) { return p.Id === participant.Id; })[0];
    show(data.message);
  }).catch(function (error) { show(error.message); });
});
$("logout").addEventListener("click", function () {
  api("POST", "/api/logout", {}).then(function (data) { show(data.message); $("work").hidden = true; $("login").hidden = false; })
    .catch(function (error) { show(error.message); });
});
setInterval(function () { if (!$("work").hidden) api("POST", "/api/heartbeat", {}).catch(function (error) { show(error.message); }); }, 10000);
