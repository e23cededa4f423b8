#!/usr/bin/env python3
# Stand-in Windows host: shared module of the PATH stand-ins (cmd.exe, powershell.exe,
# powercfg.exe) and of libwinapi.so: the stand-in machine's state file (WINDOWS_STANDIN) and
# Mono's file-backed registry. Also a small command line to prepare a machine:
#   winstate.py reg set <HKLM|HKCU|HKU> <path> <name> <dword|qword|string|expand|multi> <value>…
#   winstate.py reg get <hive> <path> <name>
#   winstate.py reg delete <hive> <path> [name]
#   winstate.py env                      computer name, user, user's domain and user's SID, one a line
#   winstate.py account <name>           "<has password 0|1> <bad password count>"
#   winstate.py logon <name> <password>  "1" or "0"; a failed logon counts a bad password
import base64
import json
import os
import shutil
import sys
import xml.etree.ElementTree as ET


# The launcher's defaults, so the command line also works outside it.
ROOT = os.environ.get("WINDOWS_ROOT") or os.path.join(os.path.expanduser("~"), ".windows-standin")
STATE = os.environ.get("WINDOWS_STANDIN") or os.path.join(ROOT, "windows.json")


def load():
    """The state file; a copy of the sample stubs/windows.json when it is missing."""
    if not os.path.exists(STATE):
        os.makedirs(os.path.dirname(os.path.abspath(STATE)), exist_ok=True)
        shutil.copy(os.path.join(os.path.dirname(os.path.realpath(__file__)), "..", "windows.json"), STATE)
    with open(STATE, encoding="utf-8") as f:
        return json.load(f)


def save(state):
    with open(STATE, "w", encoding="utf-8") as f:
        json.dump(state, f, indent=2, ensure_ascii=False)


def find(items, name, key="Name"):
    """The first item whose key matches name, ignoring case, or None."""
    for item in items:
        if str(item.get(key, "")).lower() == name.lower():
            return item
    return None


def wmi(state, namespace, cls):
    """The instances of a WMI class; namespace and class names match ignoring case."""
    for ns, classes in state.get("wmi", {}).items():
        if ns.lower() == namespace.lower():
            for name, instances in classes.items():
                if name.lower() == cls.lower():
                    return instances
    return []


def computer(state):
    """Computer name, user and user's domain from Win32_ComputerSystem."""
    system = (wmi(state, "root\\cimv2", "Win32_ComputerSystem") or [{}])[0]
    name = system.get("Name", "")
    domain, _, user = (system.get("UserName") or "").rpartition("\\")
    return name, user, domain or name


# Mono's registry: HKLM and HKU under $MONO_REGISTRY_PATH, HKCU under the user's profile (the
# launcher's $HOME)/.mono/registry; one folder per key, segments lower-cased, values in values.xml.
KINDS = {"dword": "int", "qword": "qword", "string": "string", "expand": "expand",
         "multi": "string-array", "binary": "bytearray"}


def key_dir(hive, path):
    hive = {"HKEY_LOCAL_MACHINE": "HKLM", "HKEY_USERS": "HKU", "HKEY_CURRENT_USER": "HKCU"}.get(hive.upper(), hive.upper())
    registry = os.environ.get("MONO_REGISTRY_PATH") or os.path.join(ROOT, "registry")
    if hive == "HKLM":
        base = os.path.join(registry, "LocalMachine")
    elif hive == "HKU":
        base = os.path.join(registry, "Users")
    elif hive == "HKCU":
        profile = os.environ.get("USERPROFILE") or os.path.join(ROOT, "C", "Users", computer(load())[1])
        base = os.path.join(profile, ".mono", "registry", "CurrentUser")
    else:
        raise ValueError("unknown hive " + hive)
    return os.path.join(base, *[p.lower() for p in path.split("\\") if p])


def reg_values(hive, path):
    """{name: (type, value)} of a key, in file order; empty when the key has none."""
    values = {}
    try:
        root = ET.parse(os.path.join(key_dir(hive, path), "values.xml")).getroot()
    except (OSError, ET.ParseError):
        return values
    for v in root.findall("value"):
        kind, text = v.get("type"), v.text or ""
        if kind in ("int", "qword"):
            value = int(text)
        elif kind == "bytearray":
            value = base64.b64decode(text)
        elif kind == "string-array":
            value = [s.text or "" for s in v.findall("string")]
        else:
            value = text
        values[v.get("name", "")] = (kind, value)
    return values


def reg_get(hive, path, name):
    """A value's data (int, str, list or bytes), name ignoring case, or None."""
    for n, (_, value) in reg_values(hive, path).items():
        if n.lower() == name.lower():
            return value
    return None


def _escape(text):
    return (str(text).replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")
            .replace('"', "&quot;").replace("'", "&apos;"))


def _write(hive, path, values):
    folder = key_dir(hive, path)
    os.makedirs(folder, exist_ok=True)
    lines = ["<values>"]
    for name, (kind, value) in values.items():
        head = '<value name="%s"\ntype="%s">' % (_escape(name), kind)
        if kind == "string-array":
            lines.append(head + "\n" + "".join("<string>%s</string>\n" % _escape(s) for s in value) + "</value>")
        elif kind == "bytearray":
            lines.append(head + base64.b64encode(value).decode() + "</value>")
        else:
            lines.append(head + _escape(value) + "</value>")
    lines.append("</values>")
    with open(os.path.join(folder, "values.xml"), "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")


def reg_set(hive, path, name, kind, value):
    """Writes a value; kind is one of KINDS' keys; a DWORD is kept signed as Mono does."""
    kind = KINDS[kind]
    if kind == "int":
        value = (int(value) + 2 ** 31) % 2 ** 32 - 2 ** 31
    elif kind == "qword":
        value = int(value)
    values = {n: v for n, v in reg_values(hive, path).items() if n.lower() != name.lower()}
    values[name] = (kind, value)
    _write(hive, path, values)


def reg_delete(hive, path, name=None):
    """Deletes a value, or the whole key when name is None."""
    if name is None or not os.path.isdir(key_dir(hive, path)):
        shutil.rmtree(key_dir(hive, path), ignore_errors=True)
        return
    values = reg_values(hive, path)
    _write(hive, path, {n: v for n, v in values.items() if n.lower() != name.lower()})


def main(args):
    if args[:2] == ["reg", "set"] and len(args) >= 7 and args[5] in KINDS and args[5] != "binary":
        hive, path, name, kind = args[2:6]
        value = args[6:] if kind == "multi" else args[6]
        reg_set(hive, path, name, kind, value)
    elif args[:2] == ["reg", "get"] and len(args) == 5:
        value = reg_get(*args[2:5])
        if value is None:
            return 1
        print("\n".join(value) if isinstance(value, list) else value.hex() if isinstance(value, bytes) else value)
    elif args[:2] == ["reg", "delete"] and len(args) in (4, 5):
        reg_delete(*args[2:])
    elif args == ["env"]:
        state = load()
        facts = computer(state)
        account = find(state.get("accounts", []), facts[1]) or {}
        print("\n".join(facts + (account.get("SID", ""),)))
    elif args[:1] == ["account"] and len(args) == 2:
        account = find(load().get("accounts", []), args[1])
        if account is None:
            return 1
        print(1 if account.get("Password") else 0, account.get("BadPasswordCount", 0))
    elif args[:1] == ["logon"] and len(args) == 3:
        state = load()
        account = find(state.get("accounts", []), args[1])
        ok = account is not None and (account.get("Password") or "") == args[2]
        if account is not None:
            account["BadPasswordCount"] = 0 if ok else account.get("BadPasswordCount", 0) + 1
            save(state)
        print(1 if ok else 0)
    else:
        sys.stderr.write("usage: winstate.py reg set|get|delete … | env | account NAME | logon NAME PASSWORD\n")
        return 2
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
