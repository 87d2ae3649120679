// The Media Box / Web Player page. It registers on the core's hub as the external service of its
// device (the id in its address, /ExternalServiceWeb/<deviceId>/mediaplayer.html) and answers the
// core's requests: Configure (answered Configured), HeartBeatChallenge (HeartBeatReply), Reset,
// and ExecuteCommand for its players: videos, sounds, images and texts, and the hints of its hint
// viewer. The commands come under the names each sender uses, as the Audio Box takes them: the
// Designer's effects (PlayMedia, VideoPause, VideoStart without a file to go on, StopMedia,
// FadeVolume) and test panel (StartMedia, StopMedia), the scripts' (Media, Stop, Volume, Image,
// Text, Hide), the Game Host's hints (ShowHint, Hide) and earlier effects (VideoStop, AudioFade).
// Each player (the command's ControlName) is one full-screen layer, brought to the top when it
// shows something; the media files come from the core (Media/<file>).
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
  const name = command.controlName;
  const player = layers[name];
  switch (command.commandType) {
    case 'VideoStart':
      if (!attributes.MediaFile) {
        if (player && player.play) player.play().catch(error => console.error('Resuming ' + name + ' failed: ' + error));
        break;
      }
    // falls through: a VideoStart with a file plays it
    case 'PlayMedia':
    case 'Media':
    case 'StartMedia':
      // The Designer's position is a time span (milliseconds), a script's a number of seconds.
      play(layer(name, command.channelSubType === 'AudioPlayer' ? 'audio' : 'video'), attributes.MediaFile, attributes,
        command.commandType === 'Media' ? 1 : 1000);
      break;
    case 'VideoPause':
      if (player && player.pause) player.pause();
      break;
    case 'FadeVolume':
    case 'Volume':
    case 'AudioFade':
      // An AudioFade without a volume fades out.
      if (player && (attributes.Volume || command.commandType === 'AudioFade')) fade(player, parseFloat(attributes.Volume || '0'), attributes.Duration);
      break;
    case 'ShowImage':
    case 'Image':
      layer(name, 'img').src = mediaUrl(attributes.MediaFile);
      break;
    case 'ShowText':
    case 'Text':
      layer(name, 'div').textContent = attributes.Text || '';
      break;
    case 'ShowHint':
      showHint(layer(name, 'div'), attributes);
      break;
    case 'StopMedia':
    case 'Stop':
    case 'VideoStop':
    case 'StopShow':
    case 'Hide':
    case 'ClearText':
      // A stop with a volume fades to it over its duration first.
      if (player && attributes.Volume) fade(player, parseFloat(attributes.Volume), attributes.Duration, () => { if (layers[name] === player) remove(name); });
      else remove(name);
      break;
  }
}

// Goes from the element's volume to the given one over the duration (milliseconds), then calls done.
function fade(element, volume, duration, done) {
  clearInterval(element.fading);
  const from = element.volume, start = performance.now(), milliseconds = parseFloat(duration) || 0;
  const step = () => {
    const part = milliseconds > 0 ? Math.min(1, (performance.now() - start) / milliseconds) : 1;
    element.volume = Math.min(1, Math.max(0, from + (volume - from) * part));
    if (part === 1) {
      clearInterval(element.fading);
      if (done) done();
    }
  };
  element.fading = setInterval(step, 50);
  step();
}

// The player's layer, made anew when it shows another kind of content, and put above the others.
let shown = 0;
function layer(name, tag) {
  let element = layers[name];
  if (!element || element.tagName.toLowerCase() !== tag) {
    remove(name);
    element = layers[name] = document.createElement(tag);
    element.className = tag === 'div' ? 'layer text' : 'layer';
    document.body.appendChild(element);
  }
  element.style.zIndex = ++shown;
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
  clearInterval(element.fading);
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
