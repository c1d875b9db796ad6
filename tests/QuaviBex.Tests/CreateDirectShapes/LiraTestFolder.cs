using System;
using System.IO;

namespace QuaviBex.Tests.CreateDirectShapes
{
    /// <summary>Папка выгрузки ЛИРА для теста: узлы (м) и элементы так, как их пишет экспорт CreateDirectShapes.</summary>
    internal static class LiraTestFolder
    {
        public static string Create()
        {
            // A fresh GUID folder per call keeps tests from seeing each other's files.
            var folder = Path.Combine(Path.GetTempPath(), "qbx-lira-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Стержень 1 (узлы 1-2), пластина 2 (1-2-3-4) до 3 м и стержень 3 (4-5) до 9 м.</summary>
        public static string CreateModel()
        {
            var folder = Create();
            File.WriteAllText(Path.Combine(folder, "2.1_model_Стержни_Узлы_20240101_120000.csv"),
                "Узел;X, м;Y, м;Z, м\n1;0;0;0\n2;6;0;0\n3;6;0;3\n4;0;0;3\n5;0;0;9\n");
            File.WriteAllText(Path.Combine(folder, "1.1_model_Стержни_Элементы_20240101_120000.csv"),
                "\uFEFFЭлемент;Тип КЭ;Узлы\n1;10;1, 2\n3;10;4, 5\n");
            File.WriteAllText(Path.Combine(folder, "1.2_model_Пластины_Элементы_20240101_120000.csv"),
                "Элемент\tТип КЭ\tУзлы\n2\t44\t1, 2, 3, 4\n");
            return folder;
        }
    }
}
