using System;
using System.Collections.Concurrent;
using Xamarin.Forms.Headless;
using Xamarin.Forms.Internals;

// The phone host's part: set up the platform, create the app, start it and show its MainPage.
// Each page that appears and each alert is printed; a question is answered by the next line of
// standard input (y or its accept button's text for yes). Runs until standard input closes.
var questions = new ConcurrentQueue<AlertArguments>();
HeadlessForms.Log = Console.WriteLine;
HeadlessForms.AnswerAlert = alert =>
{
    if (alert.Accept == null)
        alert.SetResult(false);
    else
    {
        Console.WriteLine($"  answer {alert.Accept} (y) or {alert.Cancel} (n):");
        questions.Enqueue(alert);
    }
};
HeadlessForms.Init();
HeadlessForms.Start(new ContactsPhone.App());

string line;
while ((line = Console.ReadLine()) != null)
{
    if (questions.TryDequeue(out var question))
        question.SetResult(line.Trim().Equals("y", StringComparison.OrdinalIgnoreCase) || line.Trim().Equals(question.Accept, StringComparison.OrdinalIgnoreCase));
}
