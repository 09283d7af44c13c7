# STAND-IN for the game client (Play_Game_FinalClient.py and the 2012 client it starts), which
# is not part of this repository. It records in ND_LAUNCH_LOG what the launcher handed it and
# exits; a missing game binary fails the start with a RuntimeError line, as the client does.
import base64
import os
import sys
import time

here = os.path.dirname(os.path.abspath(__file__))
started = time.time()


def log(line):
    with open(os.environ["ND_LAUNCH_LOG"], "a", encoding="utf-8") as f:
        f.write("[%s] %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), line))


password = base64.b64decode(os.environ.get("ND_PROXY_LOGIN_PASS_B64", "")).decode("ascii", "replace")
if os.path.exists(os.path.join(here, "fullscreen.flag")):
    display = "full screen"
else:
    try:
        with open(os.path.join(here, "window_size.txt"), encoding="utf-8") as f:
            display = "window " + f.read().strip()
    except OSError:
        display = "window (default size)"

log("[INFO] Stand-in client started in %s" % os.getcwd())
log("[INFO] Account: %s, password: %d characters" % (os.environ.get("ND_PROXY_LOGIN_USER", ""), len(password)))
log("[INFO] PIN token: %s" % ("given" if os.environ.get("ND_PIN_TOKEN") else "none"))
log("[INFO] Language: %s" % os.environ.get("ND_LANGUAGE", ""))
log("[INFO] Display: %s" % display)
log("[INFO] Packet trace: %s, startup trace: %s" % (os.environ.get("ND_PROXY_PACKET_LOG", "0"),
                                                     os.environ.get("ND_RUNTIME_DIAGNOSTIC_HOOKS", "0")))
game = os.path.join(here, "NineDragons.exe")
if not os.path.exists(game):
    log("RuntimeError: the game program is missing: %s" % game)
    sys.exit(1)
log("Login success.")
log("[INFO] Game exited after %.1fs (code=0 / 0x0)" % (time.time() - started))
sys.exit(0)
