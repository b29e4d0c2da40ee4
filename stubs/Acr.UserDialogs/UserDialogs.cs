// Stands in for the Acr.UserDialogs package: dialogs asked through the Xamarin.Forms page on top, toasts and progress as screen lines.
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public IDisposable Alert(AlertConfig config)
        {
            AlertAsync(config.Message, config.Title, config.OkText);
            // Disposing the result does nothing in this stub, whereas the library's Alert
            // dismisses the dialog when disposed.
            return new Shown();
        }

        public Task AlertAsync(string message, string title = null, string okText = "Ok")
        {
            return OnPage(async page =>
            {
                await page.DisplayAlert(title, message, okText);
                return true;
            }, false);
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            return OnPage(page => page.DisplayAlert(config.Title, config.Message, config.OkText, config.CancelText), false);
        }

        public IDisposable Prompt(PromptConfig config)
        {
            PromptAsync(config).ContinueWith(t => config.OnAction?.Invoke(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
            return new Shown();
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            return OnPage(async page =>
            {
                while (true)
                {
                    var keyboard = config.InputType == InputType.PositiveInteger ? Keyboard.Numeric : Keyboard.Default;
                    var answer = await page.DisplayPromptAsync(config.Title, config.Message, "OK", "Cancel", null, config.MaxLength ?? -1, keyboard);
                    if (answer == null)
                        return new PromptResult(false, string.Empty);
                    var args = new PromptTextChangedArgs { Value = answer };
                    // Runs once, after OK, on the submitted text, and an invalid answer asks
                    // again; the library calls it as the user types and uses IsValid to enable OK.
                    config.OnTextChanged?.Invoke(args);
                    if (args.IsValid)
                        return new PromptResult(true, args.Value);
                }
            }, new PromptResult(false, string.Empty));
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            var texts = config.Options.Select(o => o.Text).ToArray();
            OnPage(async page =>
            {
                var answer = await page.DisplayActionSheet(config.Title, null, null, texts);
                config.Options.FirstOrDefault(o => o.Text == answer)?.Action?.Invoke();
                return true;
            }, false);
            return new Shown();
        }

        public IDisposable Toast(ToastConfig config)
        {
            // Only writes to the console; the library shows an on-screen toast, and Duration and
            // the colours are ignored here.
            Console.WriteLine("[toast] " + config.Message);
            return new Shown();
        }

        public IProgressDialog Progress(ProgressDialogConfig config)
        {
            // Writes the title to the console instead of showing the library's progress overlay;
            // no mask is drawn.
            var dialog = new ProgressDialog(config.Title);
            dialog.Show();
            return dialog;
        }

        static Task<T> OnPage<T>(Func<Page, Task<T>> ask, T none)
        {
            var answer = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var page = TopPage();
                    answer.SetResult(page == null ? none : await ask(page));
                }
                catch (Exception e)
                {
                    answer.SetException(e);
                }
            });
            return answer.Task;
        }

        static Page TopPage()
        {
            var page = Application.Current?.MainPage;
            if (page != null && page.Navigation.ModalStack.Count > 0)
                page = page.Navigation.ModalStack.Last();
            while (true)
            {
                if (page is NavigationPage navigation && navigation.CurrentPage != null)
                    page = navigation.CurrentPage;
                else if (page is FlyoutPage flyout && flyout.Detail != null)
                    page = flyout.Detail;
                else if (page is TabbedPage tabbed && tabbed.CurrentPage != null)
                    page = tabbed.CurrentPage;
                else
                    return page;
            }
        }
    }

    class Shown : IDisposable
    {
        public void Dispose()
        {
        }
    }

    class ProgressDialog : IProgressDialog
    {
        readonly string title;

        public ProgressDialog(string title)
        {
            this.title = title;
        }

        public bool IsShowing { get; private set; }

        public void Show()
        {
            if (IsShowing)
                return;
            IsShowing = true;
            Console.WriteLine("[progress] " + title);
        }

        public void Hide()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            Console.WriteLine("[progress] done");
        }

        public void Dispose()
        {
            Hide();
        }
    }
}
