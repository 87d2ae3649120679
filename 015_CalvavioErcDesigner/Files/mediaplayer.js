// The Media Box / Web Player page. It registers on the core's hub as the external service of its
// device (the id in its address, /ExternalServiceWeb/<deviceId>/mediaplayer.html) and answers the
// core's requests: Configure (answered Configured), HeartBeatChallenge (HeartBeatReply), Reset,
// and ExecuteCommand for its players: videos, sounds, images and texts, and the hints of its hint
// viewer. The commands come under the Designer's names (PlayMedia, ...) and the scripts' (Media, ...). Each player (the command's ControlName) is one full-screen layer; the media files come
// from the core (Media/<file>).
const deviceId = decodeURIComponent(location.pathname.split('/')[2]);
const statusLine = document.getElementById('status');
const layers = {};

const hub = ErcHub('/EventHub', () => {
  statusLine.textContent = 'Connected to the core: ' + deviceId;
  hub.invoke('RegisterExternalService', deviceId);
});

hub.on('ExternalServiceRequest', request => {
  switch (request.requestType) {
    case 'Configure':
      clearAll();
      statusLine.hidden = true;
      respond('Configured');
      break;
    case 'HeartBeatChallenge':
      respond('HeartBeatReply');
      break;
    case 'ExecuteCommand':
      execute(request.command);
      break;
    case 'Reset':
      clearAll();
      break;
  }
});

function respond(responseType) {
  hub.invoke('HandleExternalServiceReponse', { responseType });
}

function execute(command) {
  const attributes = command.attributes || {};
  switch (command.commandType) {
    case 'PlayMedia':
    case 'Media':
      // The Designer's position is a time span (milliseconds), a script's a number of seconds.
      play(layer(command.controlName, command.channelSubType === 'AudioPlayer' ? 'audio' : 'video'), attributes.MediaFile, attributes,
        command.commandType === 'Media' ? 1 : 1000);
      break;
    case 'FadeVolume':
    case 'Volume':
      if (layers[command.controlName] && attributes.Volume) layers[command.controlName].volume = parseFloat(attributes.Volume);
      break;
    case 'ShowImage':
    case 'Image':
      layer(command.controlName, 'img').src = mediaUrl(attributes.MediaFile);
      break;
    case 'ShowText':
    case 'Text':
      layer(command.controlName, 'div').textContent = attributes.Text || '';
      break;
    case 'ShowHint':
      showHint(layer(command.controlName, 'div'), attributes);
      break;
    case 'StopMedia':
    case 'Stop':
    case 'StopShow':
    case 'Hide':
    case 'ClearText':
      remove(command.controlName);
      break;
  }
}

// The player's layer, made anew when it shows another kind of content.
function layer(name, tag) {
  let element = layers[name];
  if (!element || element.tagName.toLowerCase() !== tag) {
    remove(name);
    element = layers[name] = document.createElement(tag);
    element.className = tag === 'div' ? 'layer text' : 'layer';
    document.body.appendChild(element);
  }
  return element;
}

// A removed media element stops playing.
function remove(name) {
  if (layers[name]) {
    layers[name].remove();
    delete layers[name];
  }
}

function clearAll() {
  for (const name of Object.keys(layers)) remove(name);
}

// A "[Language]" prefix (the core's language-based media) is dropped, as the Audio Box does.
function mediaUrl(file) {
  const name = file.startsWith('[') && file.includes(']') ? file.substring(file.indexOf(']') + 1) : file;
  return 'Media/' + encodeURIComponent(name);
}

function play(element, file, attributes, positionUnitsPerSecond) {
  element.src = mediaUrl(file);
  element.loop = /^true$/i.test(attributes.Loop || '');
  if (attributes.Volume) element.volume = parseFloat(attributes.Volume);
  element.currentTime = (parseFloat(attributes.Position) || 0) / positionUnitsPerSecond;
  element.play().catch(error => console.error('Playing ' + file + ' failed: ' + error));
}

function showHint(element, attributes) {
  element.textContent = attributes.Text || '';
  if (attributes.HintImageFile) {
    element.appendChild(document.createElement('img')).src = mediaUrl(attributes.HintImageFile);
  }
  const media = attributes.HintVideoFile || attributes.HintAudioFile;
  if (media) {
    play(element.appendChild(document.createElement(attributes.HintVideoFile ? 'video' : 'audio')), media, attributes, 1000);
  }
}
