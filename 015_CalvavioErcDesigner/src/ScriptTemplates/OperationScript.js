// Operation script. The logics call the functions below while the game runs.
// Object functions take the object id and a delay in seconds first, e.g. setActive('Lamp', 0),
// setInactive, setValue, pulse, playMedia, stopMedia, showImage, showText, lock, unlock, switchOn,
// switchOff, launchOperation, playScene, execute; getState('Input') reads an object's state.

var finished = false;

// The operation was launched.
function onActivate() {
    finished = false;
}

// An object reported a value (ms: milliseconds since the game started).
function onEvent(objectId, value, ms) {
}

// Called on every tick while the operation is active.
function onTimeTick(ms) {
}

// Has the operation finished? When true, it completes.
function isFinished() {
    return finished;
}

// The game was reset.
function onReset() {
    finished = false;
}
