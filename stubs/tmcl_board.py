#!/usr/bin/env python3
"""Stand-in for the stage's TMCL motor board (three axes, motors 0 to 2, module address 1).

It makes a pseudo-terminal, links it into the serial-ports folder (SERIAL_PORTS_DIR, or the first
argument) as "Trinamic Stepper Controller (COMn)" (n from the second argument, default COM3), and
answers each 9-byte TMCL command with a 9-byte reply: reply address 2, module address 1, status,
the command, the value big-endian, checksum. Axes move over time at the speed set by axis
parameter 4, accelerating at the rate set by parameter 5.

Usage: python3 stubs/tmcl_board.py [folder] [COMn]
"""
import os
import pty
import select
import signal
import sys
import time
import tty

MST, MVP, SAP, GAP, SGP, RFS = 3, 4, 5, 6, 9, 13
OK, WRONG_CHECKSUM, INVALID_COMMAND, WRONG_TYPE, INVALID_VALUE = 100, 1, 2, 3, 4
SPEED_UNIT = 200        # microsteps per second for each unit of parameter 4
ACCELERATION_UNIT = 10000   # microsteps per second squared for each unit of parameter 5
SEARCH_SECONDS = 0.3    # a reference search takes at least this long


class Axis:
    def __init__(self):
        self.position = 0.0
        self.target = 0.0
        self.velocity = 0.0
        self.searching_until = None
        self.params = {4: 450, 5: 50}

    def moving(self):
        return self.position != self.target or self.searching_until is not None

    def step(self, now, dt):
        if self.searching_until is not None:
            self.velocity = self.params.get(194, 100) * SPEED_UNIT
            if now >= self.searching_until:
                self.position = self.target = 0.0
                self.velocity = 0.0
                self.searching_until = None
            return
        if self.position == self.target:
            self.velocity = 0.0
            return
        top = max(self.params.get(4, 0), 1) * SPEED_UNIT
        self.velocity = min(top, self.velocity + max(self.params.get(5, 0), 1) * ACCELERATION_UNIT * dt)
        distance = self.target - self.position
        move = min(abs(distance), self.velocity * dt)
        self.position += move if distance > 0 else -move
        if abs(self.target - self.position) < 0.5:
            self.position = self.target

    def stop(self):
        self.target = self.position = float(round(self.position))
        self.velocity = 0.0
        self.searching_until = None


def to_signed(value):
    return value - (1 << 32) if value & 0x80000000 else value


def answer(axes, globals_, command, now):
    """Returns (status, value) for one 9-byte command."""
    _, number, type_, motor = command[0], command[1], command[2], command[3]
    value = to_signed(int.from_bytes(command[4:8], "big"))
    if number == SGP:
        globals_[(type_, motor)] = value
        return OK, value
    if number not in (MST, MVP, SAP, GAP, RFS):
        return INVALID_COMMAND, 0
    if motor > 2:
        return INVALID_VALUE, 0
    axis = axes[motor]
    if number == MST:
        axis.stop()
        return OK, 0
    if number == MVP:
        if type_ not in (0, 1):
            return WRONG_TYPE, 0
        axis.searching_until = None
        axis.target = float(value if type_ == 0 else round(axis.position) + value)
        return OK, value
    if number == SAP:
        if type_ == 1:
            axis.position = axis.target = float(value)
        else:
            axis.params[type_] = value
        return OK, value
    if number == GAP:
        if type_ == 1:
            return OK, int(round(axis.position))
        if type_ == 3:
            speed = int(axis.velocity / SPEED_UNIT)
            return OK, max(speed, 1) if axis.moving() else 0
        if type_ == 8:
            return OK, 0 if axis.moving() else 1
        return OK, axis.params.get(type_, 0)
    # RFS
    if type_ == 0:
        speed = max(axis.params.get(194, 100), 1) * SPEED_UNIT
        axis.searching_until = now + max(SEARCH_SECONDS, abs(axis.position) / speed)
        return OK, 0
    if type_ == 1:
        axis.stop()
        return OK, 0
    if type_ == 2:
        return OK, 1 if axis.searching_until is not None else 0
    return WRONG_TYPE, 0


def reply(status, command_number, value):
    message = bytes([2, 1, status, command_number]) + (value & 0xFFFFFFFF).to_bytes(4, "big")
    return message + bytes([sum(message) & 0xFF])


def main():
    folder = sys.argv[1] if len(sys.argv) > 1 else os.environ.get("SERIAL_PORTS_DIR")
    port = sys.argv[2] if len(sys.argv) > 2 else "COM3"
    if not folder:
        sys.exit("Give the serial-ports folder as an argument or in SERIAL_PORTS_DIR.")
    os.makedirs(folder, exist_ok=True)
    master, slave = pty.openpty()
    tty.setraw(slave)
    link = os.path.join(folder, "Trinamic Stepper Controller (%s)" % port)
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("TMCL board stand-in: %s -> %s" % (link, os.ttyname(slave)), flush=True)

    axes = [Axis(), Axis(), Axis()]
    globals_ = {}
    pending = b""
    last = time.monotonic()
    try:
        while True:
            ready, _, _ = select.select([master], [], [], 0.01)
            now = time.monotonic()
            for axis in axes:
                axis.step(now, now - last)
            last = now
            if not ready:
                continue
            pending += os.read(master, 64)
            while len(pending) >= 9:
                command, pending = pending[:9], pending[9:]
                if command[0] != 1:
                    continue
                if sum(command[:8]) & 0xFF != command[8]:
                    status, value = WRONG_CHECKSUM, 0
                else:
                    status, value = answer(axes, globals_, command, now)
                print("cmd %d type %d motor %d value %d -> status %d value %d" % (
                    command[1], command[2], command[3], to_signed(int.from_bytes(command[4:8], "big")),
                    status, value), flush=True)
                os.write(master, reply(status, command[1], value))
    finally:
        if os.path.lexists(link):
            os.unlink(link)


if __name__ == "__main__":
    main()
