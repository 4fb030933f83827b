// Starts FrameFoveation as MelonLoader does in BONELAB and takes commands, one a line (README.md).
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Marrow.SaveData;
using OscCore;
using UnityEngine;
using UnityEngine.Rendering.Universal;

// Reads standard input a line at a time until quit or end of input, splitting each line into a
// command word and the rest. The switch hands frame steps and the mod's scene hook to the host,
// presses BoneMenu elements found by Host.Find, sets the game's graphics settings, binds the OSC
// port, or prints the VRS shader globals and pass radii. The using declaration disposes the host
// when the loop ends.
bool nvidia = args.Contains("--nvidia");
using var host = new Host(nvidia, args.Contains("--multipass"));
host.Load();
Console.WriteLine("Commands: frames N, menu, select|inc|dec NAME, preset Off|Dynamic|Static, " +
                  "vrcft, scene, pass, quit");
while (Console.ReadLine() is { } line) {
    // The count of 2 keeps any spaces in the rest, so element names with spaces still match; an
    // empty line yields no words, so the command is "" and falls to the default case.
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    string command = words.FirstOrDefault() ?? "", rest = words.ElementAtOrDefault(1) ?? "";
    switch (command) {
        case "frames":
            // A missing or non-numeric count passes 1.
            host.Frames(int.TryParse(rest, out int count) ? count : 1);
            break;
        case "menu":
            Show(Page.Root!, "");
            break;
        case "select" or "inc" or "dec":
            var element = Host.Find(rest);
            // Only an IntElement steps for inc and dec. Any other element is selected instead, as
            // is a slider under select. An unknown name gives null, so nothing is selected and the
            // not-found message prints.
            if (element is IntElement slider && command != "select") slider.Step(command == "inc" ? 1 : -1);
            else element?.Select();
            Console.WriteLine(element?.Shown ?? $"No element named {rest}");
            break;
        // A preset name that does not match, compared without regard to case, fails this guard and
        // is reported as an unknown command.
        case "preset" when Enum.TryParse(rest, true, out FoveatedPresets preset):
            GraphicsManager.graphicsSettings!.FoveatedPresetSetting = preset;
            Console.WriteLine($"Foveated preset: {preset}");
            break;
        case "vrcft":
            OscServer.GetOrCreate(9000);
            Console.WriteLine("VRCFaceTracking bound OSC port 9000");
            break;
        case "scene":
            host.Mod.OnSceneWasInitialized(1, "Scene");
            break;
        case "pass":
            var centers = Shader.GetGlobalVector(VRSRenderFeature.EyeCenterProp);
            Console.WriteLine($"Eye centers: L {centers.x:F3},{centers.y:F3}  R {centers.z:F3},{centers.w:F3}");
            Console.WriteLine($"Fake mask:   {host.Feature.fakeMaskPass.radii}");
            Console.WriteLine($"Feature now: {host.Feature.radii}");
            if (nvidia) ShowMaps();
            break;
        case "quit":
            return;
        default:
            Console.WriteLine($"Unknown command: {line}");
            break;
    }
}

// Walks depth first: a page's elements print before its sub-pages, and each level is indented two
// more spaces.
static void Show(Page page, string indent) {
    Console.WriteLine($"{indent}[{page.Name}]");
    foreach (var element in page.Elements) Console.WriteLine($"{indent}  {element.Shown}");
    foreach (var child in page.Pages) Show(child, indent + "  ");
}

// Every fourth tile of each eye, top row first: # full rate, + 2x2, . 4x4.
void ShowMaps() {
    byte[][] maps = [host.Map(0), host.Map(1)];
    // Samples the middle of every fourth row and column, highest y first. With Tiles at 16 that
    // gives rows 14, 10, 6 and 2, and columns 2, 6, 10 and 14.
    for (int y = Host.Tiles - 2; y > 0; y -= 4) {
        Console.WriteLine(string.Join("   ", maps.Select(map => new string([..
            Enumerable.Range(0, Host.Tiles / 4).Select(x => host.Resource.LUTTable[map[y * Host.Tiles + x * 4 + 2]] switch {
                (1, 1) => '#', (2, 2) => '+', (4, 4) => '.', _ => '?',
            })]))));
    }
}
