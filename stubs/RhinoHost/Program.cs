// RhinoHost plays Rhino for the ModelingCommands plug-in (a stand-in host, not Rhino): it loads the plug-in as Rhino does
// (creates ModelingCommandsPlugin, registers its commands, runs OnLoad), opens the .3dm given as argument (or an empty
// document), then reads one line at a time from standard input and runs it. Commands run through Command.RunCommand,
// so the plug-in's licence gate decides for gated commands; nothing here opens it.
using Eto.Forms;
using ModelingCommands;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Command = Rhino.Commands.Command;

var plugin = new ModelingCommandsPlugin();
foreach (var type in typeof(ModelingCommandsPlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
{
    try { Activator.CreateInstance(type, true); }
    catch (Exception ex) { Console.WriteLine($"无法注册命令 {type.Name}: {ex.GetBaseException().Message}"); }
}
string loadMessage = string.Empty;
var loaded = plugin.Load(ref loadMessage);
if (!string.IsNullOrEmpty(loadMessage)) Console.WriteLine(loadMessage);
Console.WriteLine($"插件加载: {loaded}");

var doc = args.Length > 0 ? RhinoDoc.OpenFile(args[0]) : RhinoDoc.OpenNew();
if (doc == null)
{
    Console.WriteLine($"无法打开模型: {args[0]}");
    plugin.Shutdown();
    Environment.Exit(1);
}
Console.WriteLine($"文档: {(doc.Path.Length > 0 ? doc.Path : "(未命名)")}，{doc.Objects.Count()} 个对象，{doc.Layers.Count} 个图层");

while (true)
{
    Console.WriteLine("命令:");
    var line = StandInConsole.ReadLine()?.Trim();
    if (line == null) break;
    if (line.Length == 0) continue;
    var words = line.TrimStart('!').Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var name = words[0].TrimStart('!', '_', '-');
    doc = RhinoDoc.ActiveDoc;
    if (line.StartsWith('#'))
    {
        if (!StandInConsole.TryDriveOpenWindow(line)) Console.WriteLine("没有打开的窗口。");
    }
    else if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
    else if (name.Equals("SelNone", StringComparison.OrdinalIgnoreCase)) Console.WriteLine($"已取消选择 {doc.Objects.UnselectAll()} 个对象");
    else if (name.Equals("SelID", StringComparison.OrdinalIgnoreCase))
    {
        foreach (var word in words.Skip(1))
        {
            var obj = Guid.TryParse(word, out var id) ? doc.Objects.FindId(id) : null;
            Console.WriteLine(obj == null ? $"找不到对象: {word}" : $"已选择: {obj.Id}");
            obj?.Select(true);
        }
    }
    else if (name.Equals("SaveAs", StringComparison.OrdinalIgnoreCase))
    {
        var path = line.Substring(line.IndexOf(words[0], StringComparison.Ordinal) + words[0].Length).Trim().Trim('"');
        Console.WriteLine(path.Length > 0 && doc.SaveAs(path) ? $"已保存: {doc.Path}" : $"保存失败: {path}");
    }
    else if (name.Equals("DoubleClick", StringComparison.OrdinalIgnoreCase)) Console.WriteLine($"双击：通知了 {MouseCallback.FireDoubleClick()} 个鼠标回调");
    else if (Command.Find(name) is Command command)
    {
        try { Console.WriteLine($"{command.EnglishName}: {command.Run(doc, RunMode.Interactive)}"); }
        catch (Exception ex) { Console.WriteLine($"{command.EnglishName} 出错: {ex.GetBaseException().Message}"); }
    }
    else Console.WriteLine($"未知命令: {words[0]}");
    Application.Instance.RunIteration();
}

plugin.Shutdown();
Environment.Exit(0);
