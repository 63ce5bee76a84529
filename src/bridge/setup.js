// Setup page: reads the bridge's values from the data attributes of #setup, prepares or starts the
// tool on a click, and follows the status until the tool answers on its health path, then tells the
// site that opened the page. A reopened page follows a setup already under way the same way.
var data = document.getElementById('setup').dataset;
var button = document.getElementById('action');
var stage = document.getElementById('stage');
var prepared = data.prepared === 'yes';
button.textContent = prepared ? 'Pokreni' : 'Pripremi';
document.getElementById('description').hidden = prepared;

function say(text) { stage.textContent = text; }

function megabytes(bytes) { return (bytes / 1048576).toFixed(1).replace('.', ',') + ' MB'; }

function later() { setTimeout(follow, 1000); }

function ready() {
  say('Alat je spreman.');
  if (window.opener) window.opener.postMessage({ tag: data.tag, nonce: data.nonce }, data.origin);
}

// While switching, and once the bridge has freed its port for the tool, only the tool can answer.
function awaitTool() {
  say('Pokrećemo alat…');
  fetch(data.health, { cache: 'no-store' })
    .then(function (response) { if (response.ok) ready(); else later(); }, later);
}

function follow() {
  fetch('/zallenex/status?ticket=' + data.ticket, { cache: 'no-store' })
    .then(function (response) { return response.ok ? response.json() : {}; })
    .then(function (status) {
      var setup = status.setup;
      if (status.phase === 'preparing') {
        say(setup.stage === 'downloading' ? 'Preuzimamo model: ' + status.percent + ' % (' +
          megabytes(setup.loaded) + ' od ' + megabytes(setup.total) + ')' : 'Preuzimamo komponente…');
        later();
      } else if (status.phase === 'error') {
        say('Priprema nije uspjela. Pojedinosti su u zapisima pripreme; možeš pokušati ponovno.');
        button.hidden = false;
      } else if (status.phase === 'waiting') {
        button.hidden = false;
      } else awaitTool();
    }, awaitTool);
}

button.addEventListener('click', function () {
  button.hidden = true;
  say('Pripremamo…');
  fetch('/zallenex/prepare?ticket=' + data.ticket, { method: 'POST', cache: 'no-store' }).then(later, awaitTool);
});

follow();
