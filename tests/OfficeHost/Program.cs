// Program.Main's first step, word for word: the spreadsheet-host mode runs instead of anything else.
return Quabelio.Engines.Excel.ExcelHost.TryRun(args, out int hostExit) ? hostExit : 2;
