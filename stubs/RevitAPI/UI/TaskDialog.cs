// Замена Revit API (хост недоступен): TaskDialog — пишет текст в консоль и отвечает заранее заданным ответом, иначе кнопкой по умолчанию
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public partial class TaskDialog : IDisposable
    {
        /// <summary>Ответы пользователя по порядку (сторона хоста и тестов); пусто — кнопка по умолчанию.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();

        /// <summary>Все показанные диалоги: заголовок и текст (сторона хоста и тестов).</summary>
        public static List<string> Shown { get; } = new List<string>();


        public TaskDialog(string title) { Title = title ?? string.Empty; }

        public string Title { get; set; }
        public string MainInstruction { get; set; } = string.Empty;
        public string MainContent { get; set; } = string.Empty;
        public string ExpandedContent { get; set; } = string.Empty;
        public string FooterText { get; set; } = string.Empty;
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        /// <summary>
        /// Unlike Revit, where Show opens a modal window and waits for a click, this never blocks.
        /// It stores and prints the text and answers from Answers or GetDefaultAnswer, printing
        /// ExpandedContent and FooterText inline instead of behind an expander or in a footer.
        /// </summary>
        public TaskDialogResult Show()
        {
            var lines = new List<string> { "[TaskDialog] " + Title };
            if (!string.IsNullOrEmpty(MainInstruction)) lines.Add(MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) lines.Add(MainContent);
            if (!string.IsNullOrEmpty(ExpandedContent)) lines.Add(ExpandedContent);
            if (!string.IsNullOrEmpty(FooterText)) lines.Add(FooterText);
            var text = string.Join(Environment.NewLine, lines);
            Shown.Add(text);

            TaskDialogResult answer;
            lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : GetDefaultAnswer();
            Console.WriteLine(text);
            Console.WriteLine("  -> " + answer);
            return answer;
        }

        /// <summary>Кнопка по умолчанию: DefaultButton, иначе первая из кнопок (Ok, Yes, No, Cancel, Retry, Close), иначе Close.</summary>
        private TaskDialogResult GetDefaultAnswer()
        {
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            var order = new[]
            {
                (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                (TaskDialogCommonButtons.No, TaskDialogResult.No), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel),
                (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry), (TaskDialogCommonButtons.Close, TaskDialogResult.Close),
            };
            foreach (var (button, result) in order)
                if ((CommonButtons & button) != 0) return result;
            return TaskDialogResult.Close;
        }

        public void Dispose() { }
    }
}
