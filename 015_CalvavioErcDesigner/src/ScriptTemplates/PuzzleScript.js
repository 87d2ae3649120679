// Puzzle script. The logics call the functions below while the game runs.
// Object functions take the object id and a delay in seconds first, e.g. setActive('Lamp', 0),
// setInactive, setValue, pulse, playMedia, stopMedia, showImage, showText, lock, unlock, switchOn,
// switchOff, launchOperation, playScene, execute; getState('Input') reads an object's state.

var solved = false;

// May the puzzle start? Checked before it becomes active.
function isReady() {
    return true;
}

// The puzzle became active.
function onActivate() {
    solved = false;
}

// An object reported a value (ms: milliseconds since the game started).
function onEvent(objectId, value, ms) {
}

// Called on every tick while the puzzle is active.
function onTimeTick(ms) {
}

// Is the puzzle solved? When true, it completes and its effects run.
function isSolved() {
    return solved;
}

// The game was reset.
function onReset() {
    solved = false;
}
