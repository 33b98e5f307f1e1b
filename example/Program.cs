// The host's part, and no more: loads the provider with the server stand-in and answers typed queries.
using System;
using Lanralin.Core;
using Lanralin.Core.TBufProvider;

CoreServerStub server = new CoreServerStub();
TbcBufProvider provider = new TbcBufProvider();
provider.Initialize(server);
Console.WriteLine(provider.GetName());
foreach (FieldInfo fi in provider.GetAllFields(""))
{
    Console.Write(fi.Symbol + " ");
}
Console.WriteLine();

// "<seccode> <field>" asks for a value, "<field>" for the field's info.
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2)
    {
        Console.WriteLine(provider.GetData("", new Item(words[0]), new Field(words[1])));
    }
    else if (words.Length == 1)
    {
        FieldInfo fi = provider.GetFieldInfo("", new Field(words[0])) as FieldInfo;
        Console.WriteLine(fi == null ? CoreResult.NotFound.ToString()
            : string.Join(" | ", fi.Symbol, fi.Caption, fi.DataType, fi.Formatter.FormatString, fi.Align));
    }
}
// The provider's reader thread never ends by itself.
Environment.Exit(0);
