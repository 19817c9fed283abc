int SioKeyCode(long code) { return -104; }
