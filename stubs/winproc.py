# Shared by the taskkill and tasklist stand-ins: the Windows image name of a process here, that is
# its program file's name, or under Mono the .exe that mono runs.
import os


def image_name(pid):
    with open("/proc/%s/cmdline" % pid, "rb") as f:
        argv = f.read().decode("utf-8", "replace").split("\0")
    if os.path.basename(argv[0]).startswith(("mono", "cli")):
        argv = [a for a in argv[1:] if a and not a.startswith("-")] or [argv[0]]
    return os.path.basename(argv[0])
