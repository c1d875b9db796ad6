/*
 * Checks the CreateDirectShapes plugin at its edges: ribbon setup and access checks, reading a
 * LIRA export saved in code page 1251, and private steps of LiraCsvExporter reached by reflection.
 * The ribbon is static state reset by ResetRibbon before each startup, and the plugin context is
 * cleared or registered before each command run. The nested Exporter class finds the exporter's
 * non-public static methods by name and argument types and builds typed lists of its private
 * nested types for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CreateDirectShapes;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.CreateDirectShapes
{
    public class PluginAndExportTests
    {
        [Fact]
        public void Startup_WithAccess_AddsBothButtonsPointingAtCommands()
        {
            UIControlledApplication.ResetRibbon();
            var app = new CreateDirectShapesApp();
            var context = new TestPluginContext(app.PluginId, "create-direct-shapes");

            Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication(), context));

            // A fresh UIControlledApplication sees the panels from OnStartup because the ribbon is
            // static; the buttons must come in this order.
            var buttons = new UIControlledApplication().GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
            Assert.Equal(new[] { "ImportLiraModel", "ExportLiraCsv" }, buttons.Select(b => b.Name));
            foreach (var button in buttons)
            {
                var command = typeof(CreateDirectShapesApp).Assembly.GetType(button.ClassName);
                Assert.NotNull(command);
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(command));
            }
        }

        [Fact]
        public void Startup_WithoutAccess_Fails()
        {
            UIControlledApplication.ResetRibbon();
            var app = new CreateDirectShapesApp();
            // The context grants only intersection, not create-direct-shapes, so startup fails and
            // adds no tab.
            var context = new TestPluginContext(app.PluginId, "intersection");

            Assert.Equal(Result.Failed, app.OnStartup(new UIControlledApplication(), context));
            Assert.Empty(UIControlledApplication.GetRibbonTabNames());
        }

        [Fact]
        public void Commands_CheckAccessBeforeOpeningTheirWindow()
        {
            var data = new ExternalCommandData(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(new Document("Модель")) });
            foreach (var command in new IExternalCommand[] { new ImportLiraModelCommand(), new ExportLiraResultsCommand() })
            {
                // With the context cleared each command cancels before opening any window, the
                // message saying the loader did not start it.
                QuaviBex.Abstractions.QuaviBexRuntime.ClearContext(typeof(CreateDirectShapesApp).Assembly);
                string message = null;
                Assert.Equal(Result.Cancelled, command.Execute(data, ref message, new ElementSet()));
                Assert.Contains("не запущен загрузчиком QuaviBex", message);

                // С доступом команда доходит до своего окна, которое здесь (без WPF) не открывается.
                TestPluginContext.Register(typeof(CreateDirectShapesApp), "create-direct-shapes", "create-direct-shapes");
                message = null;
                var error = Record.Exception(() => command.Execute(data, ref message, new ElementSet()));
                // The window type needs PresentationFramework; its name appears in the exception
                // or the message, so the access check was passed.
                Assert.Contains("PresentationFramework", error?.Message ?? message);
            }
        }

        [Fact]
        public void FolderReader_ReadsCp1251Export()
        {
            var folder = LiraTestFolder.Create();
            // The provider instance yields code page 1251 without registering it. The files use
            // CRLF, a comma decimal and names ending in 1 instead of a timestamp.
            var cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251);
            File.WriteAllText(Path.Combine(folder, "2.1_m_Стержни_Узлы_1.csv"), "Узел;X, м;Y, м;Z, м\r\n1;0;0;0\r\n2;6,5;0;0\r\n", cp1251);
            File.WriteAllText(Path.Combine(folder, "1.1_m_Стержни_Элементы_1.csv"), "Элемент;Тип КЭ;Узлы\r\n7;10;1, 2\r\n", cp1251);

            var model = LiraExportFolderModelReader.Read(folder);

            Assert.Equal(new[] { 1, 2 }, model.Elements.Single(e => e.Number == 7).NodeNumbers);
            // Node 2 is 6.5 m on X and is stored in feet, so multiplying by 0.3048 gives 6.5 again
            // to nine decimals.
            Assert.Equal(6.5, model.Nodes[2].Point.X * 0.3048, 9);
        }

        [Fact]
        public void Export_RoundsForcesButKeepsCombinationIdentifiersWhole()
        {
            var data = new LiraForcesExportData(
                new[] { "Таблица сочетаний", "Предельное состояние", "Сочетание РСУ", "Расчетное сечение", "Критерий", "N", "Ошибки усилий" },
                new[] { "N" });
            data.AddRow(5, new Dictionary<string, string>
            {
                ["Таблица сочетаний"] = "1", ["Предельное состояние"] = "C", ["Сочетание РСУ"] = "3",
                ["Расчетное сечение"] = "2", ["Критерий"] = "4", ["N"] = "-12.3456", ["Ошибки усилий"] = string.Empty
            });
            var table = Exporter.Call("CreateForcesExportTable", data, "РСУ");
            var path = Path.Combine(LiraTestFolder.Create(), "rsu.csv");

            // Both steps take a List of the private LiraExportTable type, which TypedList
            // provides.
            Exporter.Call("ApplyRounding", Exporter.TypedList("LiraExportTable", table), 0.01m);
            Exporter.Call("WriteTables", path, Exporter.TypedList("LiraExportTable", table));

            var row = File.ReadAllLines(path)[1].Split(';');
            // Element number 5 and the five identifiers come first, untouched by the 0.01
            // rounding.
            Assert.Equal(new[] { "5", "1", "C", "3", "2", "4" }, row.Take(6));
            // -12.3456 rounded to 0.01 is -12.35, written with the current culture's separator.
            Assert.Equal((-12.35m).ToString(System.Globalization.CultureInfo.CurrentCulture), row[6]);
        }

        [Fact]
        public void Export_NodesTableSkipsNodeZero()
        {
            // Element 9 lists nodes 3, 4 and 0, but only 3 and 4 may appear as rows.
            var nodes = new Dictionary<int, LiraNodeData> { [3] = new LiraNodeData(3, XYZ.Zero), [4] = new LiraNodeData(4, new XYZ(1, 0, 0)) };
            var kind = Enum.ToObject(Exporter.Nested("LiraElementKind"), 1);
            var selected = Activator.CreateInstance(Exporter.Nested("LiraSelectedElement"), new LiraElementData(9, 10, new[] { 3, 4, 0 }), kind);

            var table = Exporter.Call("CreateNodesExportTable", Exporter.TypedList("LiraSelectedElement", selected), nodes);

            var rows = (IEnumerable)table.GetType().GetProperty("Rows").GetValue(table);
            Assert.Equal(new[] { "3", "4" }, rows.Cast<IReadOnlyList<string>>().Select(r => r[0]));
        }

        /// <summary>Закрытые шаги LiraCsvExporter.Export, которые идут после чтения ЛИРА по COM.</summary>
        private static class Exporter
        {
            private static readonly Type Type = typeof(LiraCsvExportReport).Assembly.GetType("CreateDirectShapes.LiraCsvExporter");

            public static Type Nested(string name) => Type.GetNestedType(name, BindingFlags.NonPublic);

            /// <summary>
            /// Takes the one non-public static method with this name whose parameter count matches
            /// and whose every parameter accepts its argument, null matching any. Single throws if
            /// none or several fit.
            /// </summary>
            public static object Call(string method, params object[] args) =>
                Type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                    .Single(m => m.Name == method && m.GetParameters().Length == args.Length
                                 && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok))
                    .Invoke(null, args);

            /// <summary>
            /// A List of the nested type passes the type check in Call where a list of objects
            /// would not.
            /// </summary>
            public static IList TypedList(string nestedType, params object[] items)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Nested(nestedType)));
                foreach (var item in items) list.Add(item);
                return list;
            }
        }
    }
}
