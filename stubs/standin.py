#!/usr/bin/env python3
"""Stand-in for the game and the Steam client's folders: lays out the files the launcher reads and writes.

  standin.py clean DIR       a stand-in game as it comes, before the Multipatch
  standin.py patched DIR     the same game with the Multipatch in it (tools/multipatch, JacintoNet files)
  standin.py tool DIR        a game patched by the older Multi Patch Tool (Gears3_Multipatch_Tool), in LAN mode
  standin.py fonts DIR       the subtitle fonts --build-patchset packs as extras
  standin.py steam-home HOME a Steam folder with one account under HOME

`--build-patchset CLEAN PATCHED OUTPUT FONTS` turns clean, patched and fonts into a multipatch.jcpatch.
Binaries/Win64/GearGame.exe is a runnable shell script, padded past the HUD switch offset, that writes
GearGame/Logs/Launch.log and runs STANDIN_GAME_SECONDS (default 5) seconds; STANDIN_GAME_CRASH=1 ends
the log with a fatal line. GearGame/Script/GearGame.u carries the input and campaign byte runs.
"""
import hashlib, json, os, shutil, stat, sys

HUD_HOOK = 0xC150A8
HUD_ON = bytes.fromhex("E8D3A1B80290")
# The campaign setting NetworkMode switches, in its online form.
ONLINE_CAMPAIGN = bytes.fromhex("10000000624F6E6C696E6543616D706169676E0027")
# InputProfile's runs: (gamepad form, keyboard form).
INPUT_RUNS = [
    ("07000000546573744D6500", "0700000045736361706500"),
    ("2113BD000000000000", "212BB0000000000000"),
    ("2123BD000000000000", "21B04A000000000000"),
    ("2124BD000000000000", "21E744000000000000"),
    ("2119BD0000000000001B11330000000000001DFFFFFFFF", "21A7520000000000001B11330000000000001DFFFFFFFF"),
    ("211EBD0000000000001B113300000000000026", "21D9950000000000001B113300000000000026"),
    ("2119BD000000000000161B0F3300000000000028", "21A752000000000000161B0F3300000000000028"),
    ("211EBD000000000000161B0F3300000000000027", "21D995000000000000161B0F3300000000000027"),
]

GAME = r"""#!/bin/sh
# Stand-in for the game's Windows executable (stubs/standin.py): writes the game's log and runs a few
# seconds. STANDIN_GAME_SECONDS sets how long; STANDIN_GAME_CRASH=1 ends the log with a fatal line.
cd "$(dirname "$0")/../.." || exit 1
mkdir -p GearGame/Logs
{ echo "Log: Log file open, $(date -u)"; echo "Log: Command line: $*"; } > GearGame/Logs/Launch.log
sleep "${STANDIN_GAME_SECONDS:-5}"
if [ "${STANDIN_GAME_CRASH:-}" = 1 ]; then
  echo "Critical: appError called: stand-in crash after ${STANDIN_GAME_SECONDS:-5} seconds" >> GearGame/Logs/Launch.log
  exit 1
fi
echo "Log: Exiting." >> GearGame/Logs/Launch.log
exit 0
"""


def noise(seed, size):
    """Deterministic filler, so the clean and patched forms share most of their bytes."""
    out = bytearray()
    counter = 0
    while len(out) < size:
        out += hashlib.sha256(f"{seed}:{counter}".encode()).digest()
        counter += 1
    return bytes(out[:size])


def write(root, relative, data, mode=None):
    path = os.path.join(root, *relative.split("/"))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as file:
        file.write(data.encode("latin-1").replace(b"\n", b"\r\n") if isinstance(data, str) else data)
    if mode:
        os.chmod(path, os.stat(path).st_mode | mode)


def executable(patched):
    body = bytearray(GAME.encode())
    body += bytes(HUD_HOOK + 4096 - len(body))
    body[HUD_HOOK:HUD_HOOK + len(HUD_ON)] = HUD_ON if patched else bytes.fromhex("0F1F44000090")
    if patched:
        body[0x100000:0x100000 + 18] = b"JACINTO MULTIPATCH"
    return bytes(body)


def script(patched):
    """GearGame.u: filler with the input runs in the gamepad (clean) or keyboard (patched) form and the
    campaign setting in its online form."""
    data = bytearray(noise("GearGame.u", 48 * 1024))
    at = 4096
    for gamepad, keyboard in INPUT_RUNS:
        run = bytes.fromhex(keyboard if patched else gamepad)
        data[at:at + len(run)] = run
        at += 512
    data[20000:20000 + len(ONLINE_CAMPAIGN)] = ONLINE_CAMPAIGN
    if patched:
        data[30000:30000 + 16] = b"MULTIPATCH FIXES"
    return bytes(data)


def package(name, guid_seed, size=8192, body=None):
    """An Unreal package with the header InputProfile reads the GUID from."""
    folder = b"None\0"
    header = bytes.fromhex("C1832A9E") + (864).to_bytes(4, "little") + (4096).to_bytes(4, "little")
    header += len(folder).to_bytes(4, "little") + folder + bytes(4 + 28 + 16)
    header += hashlib.md5(guid_seed.encode()).digest()
    return header + noise(body or name, size - len(header))


TEXTURE_GROUPS = ["World", "WorldNormalMap", "WorldSpecular", "Character", "CharacterNormalMap", "CharacterSpecular",
                  "Weapon", "WeaponNormalMap", "WeaponSpecular", "Vehicle", "VehicleNormalMap", "VehicleSpecular"]


def engine(patched):
    """GearEngine.ini; the patched form holds what the packaged graphics.json says."""
    groups = "".join(f"TEXTUREGROUP_{g}=(MinLODSize=256,MaxLODSize={512 if g.endswith('Specular') else 1024},LODBias={1 if g in ('WorldSpecular', 'VehicleSpecular') else 0})\n"
                     for g in TEXTURE_GROUPS)
    if not patched:
        return ("[Engine.Engine]\nLanguage=INT\nbSmoothFrameRate=True\nMinSmoothedFrameRate=22\nMaxSmoothedFrameRate=62\n\n"
                "[SystemSettings]\nResX=1280\nResY=720\nFullscreen=True\nUseVsync=True\n" + groups +
                "\n[FullScreenMovie]\n+StartupMovies=Open_Logos\n\n[TextureStreaming]\nMinRequestedMipsToConsider=1\n\n"
                "[XAudio2.XAudio2Device]\nMaxChannels=32\n")
    streaming = [("MinRequestedMipsToConsider", "11"), ("MinTimeToGuaranteeMinMipCount", "2"), ("MaxTimeToGuaranteeMinMipCount", "12"),
                 ("LoadMapTimeLimit", "20.0"), ("DropMipLevelsLimit", "16"), ("StopIncreasingLimit", "12"), ("StopStreamingLimit", "8")]
    system = [("ResX", "1280"), ("ResY", "720"), ("Fullscreen", "True"), ("UseVsync", "False"), ("OneFrameThreadLag", "True"),
              ("DetailMode", "2"), ("MaxDrawDistanceScale", "1.000000"), ("SkeletalMeshLODBias", "0"), ("StaticMeshLODBias", "0"),
              ("bUseMaxQualityMode", "False"), ("DynamicShadows", "True"), ("LightEnvironmentShadows", "True"),
              ("MinShadowResolution", "64"), ("MaxShadowResolution", "1120"), ("MaxWholeSceneDominantShadowResolution", "1344"),
              ("ShadowFilterQualityBias", "0"), ("bAllowWholeSceneDominantShadows", "True"), ("SpeedTreeLeaves", "True"),
              ("SpeedTreeFronds", "True"), ("MaxAnisotropy", "16"), ("bAllowTemporalAA", "False"), ("bAllowD3D9MSAA", "False"),
              ("MaxMultiSamples", "1"), ("AmbientOcclusion", "True"), ("OnlyStreamInTextures", "False")]
    lines = lambda pairs: "".join(f"{k}={v}\n" for k, v in pairs)
    return ("[Engine.Engine]\nLanguage=INT\nSubtitleFontName=WarfareFonts2x.Fonts.WarfareFonts_Euro20\nbSmoothFrameRate=False\n"
            "MinSmoothedFrameRate=0\nMaxSmoothedFrameRate=300\nbEnableMipLevelFading=False\n\n"
            "[Engine.GameEngine]\nbSmoothFrameRate=False\nMaxSmoothedFrameRate=300\n\n"
            "[SystemSettings]\n" + lines(system) + groups +
            "\n[WinDrv.WindowsClient]\nMinAllowableRefreshRate=0\nMaxAllowableRefreshRate=0\n"
            "\n[FullScreenMovie]\n+StartupMovies=Open_Logos\n\n[TextureStreaming]\n" + lines(streaming) +
            "\n[XAudio2.XAudio2Device]\nMaxChannels=32\n")


BINDINGS = [("W", "GBA_MoveForward"), ("S", "GBA_MoveBackward"), ("A", "GBA_StrafeLeft"), ("D", "GBA_StrafeRight"),
            ("SpaceBar", "GBA_MoveAction"), ("C", "GBA_Crouch"), ("LeftControl", "GBA_Walk"), ("LeftMouseButton", "GBA_Shoot"),
            ("RightMouseButton", "GBA_Target"), ("F", "GBA_Melee"), ("R", "GBA_Reload"), ("T", "GBA_Zoom"), ("E", "GBA_Pickup"),
            ("Q", "GBA_POI"), ("H", "GBA_Taccom"), ("One", "GBA_Weap1"), ("Two", "GBA_Weap2"), ("Three", "GBA_Pistols"),
            ("Four", "GBA_Grenades"), ("MouseScrollUp", "GBA_PrevWeapon"), ("MouseScrollDown", "GBA_NextWeapon"), ("Slash", "GBA_Scoreboard")]


def game_input(patched):
    keys = "".join(f'Bindings=(Name="{k}",Command="{c}")\n' for k, c in BINDINGS)
    keys += 'Bindings=(Name="XboxTypeS_A",Command="GBA_MoveAction")\n'
    cheats = 'Bindings=(Name="G",Command="God")\nBindings=(Name="L",Command="Loaded")\nBindings=(Name="K",Command="kill enemy")\n'
    if not patched:
        cheats = "".join(";" + line + "\n" for line in cheats.splitlines())
    return ("[Engine.PlayerInput]\nMouseSensitivity=60.0\nbViewAccelEnabled=" + ("FALSE" if patched else "TRUE") + "\n" + keys + cheats)


def common(root, patched):
    write(root, "Binaries/Win64/GearGame.exe", executable(patched), stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)
    write(root, "GearGame/Script/GearGame.u", script(patched))
    write(root, "GearGame/Content/Interface/Warfare_HUD.upk", package("Warfare_HUD", "hud-patched" if patched else "hud-stock", body="keyboard icons" if patched else None))
    write(root, "GearGame/Content/Interface/WarfareFonts.upk", package("WarfareFonts", "fonts-stock"))
    write(root, "GearGame/Config/GearEngine.ini", engine(patched))
    write(root, "GearGame/Config/DefaultEngine.ini",
          "[Engine.Engine]\nLanguage=INT\n\n[SystemSettings]\nResX=1280\nResY=720\n\n[FullScreenMovie]\n+StartupMovies=Open_Logos\n")
    camera = "[GearGame.GameplayCam_Default]\nFOVAngle=" + ("80" if patched else "70") + "\n"
    write(root, "GearGame/Config/GearCamera.ini", camera)
    write(root, "GearGame/Config/GearPawn.ini", "[GearGame.GearPawn]\nRoadieRunShakyCamDampeningFactor=" + ("0.0f" if patched else "0.6f") + "\n")
    write(root, "GearGame/Config/GearInput.ini", game_input(patched))
    write(root, "GearGame/Config/DefaultInput.ini", game_input(patched))
    write(root, "GearGame/Config/DefaultUI.ini",
          '[GearGame.GearUIScene_MainMenu]\nMenuOptions=(Label="Campaign",ImagePath="UI_Art.Campaign",Next=MAINMENUOP_Campaign,bIsDisabled=false)\n'
          'MenuOptions=(Label="Horde",ImagePath="UI_Art.Horde",Next=MAINMENUOP_Horde,bIsDisabled=true)\n'
          'MenuOptions=(Label="Siege",ImagePath="UI_Art.Beast",Next=MAINMENUOP_Siege,bIsDisabled=true)\n')
    write(root, "GearGame/Localization/INT/GearGame.int", "[Titles]\nGame=Campaign\n")
    write(root, "GearGame/SaveData/Checkpoint.sav", noise("save", 2048))
    if patched:
        graphics = {"PlayerName": "", "Language": "INT", "Resolution": "1280x720", "Fullscreen": True, "VSync": False,
                    "FpsLimit": 0, "RefreshRate": 0, "Fov": 0, "FovAllModes": False, "AntiAliasing": "off", "Anisotropy": 16,
                    "GraphicsQuality": "high", "ShadowQuality": "high", "TextureQuality": "high", "FoliageQuality": "high",
                    "DriveType": "ssd", "AmbientOcclusion": True, "Disabled": [], "AudioChannels": 32, "AudioFilter": True,
                    "MasterVolume": 100, "MusicVolume": 100, "EffectsVolume": 100, "DialogueVolume": 100,
                    "DisableRunShake": True, "SubtitleSize": "big", "HordeBeast": False}
        files = "tools/multipatch/_files/"
        write(root, files + "graphics.json", json.dumps(graphics, indent=2))
        write(root, files + "keybinds.json", "{}")
        for name in ("wsock32.dll", "steam_api64.dll"):
            write(root, files + name, noise(name, 4096))
            write(root, "Binaries/Win64/" + name, noise(name, 4096))
        write(root, "tools/multipatch/readme.txt", "Stand-in Multipatch.\n")
        write(root, "GearGame/Content/Interface/WarfareFonts2x.upk", package("WarfareFonts2x", "fonts-big"))
        write(root, "Gears3_Start_Game.bat",
              '@echo off\ncd /d "%~dp0Binaries\\Win64"\nstart "" GearGame.exe -FULLSCREEN -NOVSYNC -ResX=1280 -ResY=720 -language=INT\n')


def tool(root):
    """A game the older Multi Patch Tool patched: its own folder with backups, and no JacintoNet file in place."""
    common(root, True)
    shutil.move(os.path.join(root, "tools", "multipatch", "_files"), os.path.join(root, "Gears3_Multipatch_Tool", "_files"))
    shutil.rmtree(os.path.join(root, "tools"))
    write(root, "Gears3_Multipatch_Tool/_files/Backups/GearGame.exe", executable(False))
    for name in ("wsock32.dll", "steam_api64.dll"):
        os.remove(os.path.join(root, "Binaries", "Win64", name))


def fonts(root):
    write(root, "larger_subtitle_default/WarfareFonts.upk", package("WarfareFonts", "fonts-normal"))
    write(root, "larger_subtitle_chinese/WarfareFonts.upk", package("WarfareFonts", "fonts-cn"))
    write(root, "larger_subtitle_chinese/WarfareFonts2x.upk", package("WarfareFonts2x", "fonts-cn-big"))


def steam_home(home):
    write(home, ".steam/steam/userdata/10000001/config/localconfig.vdf",
          '"UserLocalConfigStore"\n{\n\t"Software"\n\t{\n\t}\n}\n')


if __name__ == "__main__":
    if len(sys.argv) != 3 or sys.argv[1] not in ("clean", "patched", "tool", "fonts", "steam-home"):
        sys.exit(__doc__)
    kind, target = sys.argv[1], os.path.abspath(sys.argv[2])
    {"clean": lambda: common(target, False), "patched": lambda: common(target, True), "tool": lambda: tool(target),
     "fonts": lambda: fonts(target), "steam-home": lambda: steam_home(target)}[kind]()
    print(target)
