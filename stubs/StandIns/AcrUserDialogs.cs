// Stand-in for Acr.UserDialogs (the phone's dialogs): a dialog prints its title, text and numbered
// buttons to StandIns.Terminal.Out and takes its answer from StandIns.Terminal.Ask (a button's
// number or text; a prompt takes the typed text; empty or null cancels). Loading, progress and
// toast print one line each.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIns;

namespace Acr.UserDialogs
{
    public enum InputType { Default }
    public enum MaskType { Black }

    public class PromptResult
    {
        public bool Ok { get; set; }
        public string Text { get; set; }
    }

    public class LoginResult
    {
        public bool Ok { get; set; }
        public string LoginText { get; set; }
        public string Password { get; set; }
    }

    public class LoginConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string LoginValue { get; set; }
        public string LoginPlaceholder { get; set; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public Action<bool> OnAction { get; set; }

        public ConfirmConfig SetAction(Action<bool> action)
        {
            OnAction = action;
            return this;
        }
    }

    public class ToastConfig
    {
        public ToastConfig(string message) { Message = message; }
        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);

        public ToastConfig SetDuration(int millis)
        {
            Duration = TimeSpan.FromMilliseconds(millis);
            return this;
        }
    }

    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
    }

    public class UserDialogs : IProgressDialog
    {
        public static UserDialogs Instance { get; } = new UserDialogs();
        static Func<Android.App.Activity> topActivity;

        public static void Init(Func<Android.App.Activity> topActivityFactory) => topActivity = topActivityFactory;

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
            => Dialogs.Choose(title, message, okText ?? "OK");

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            okText = okText ?? "OK";
            return await Dialogs.Choose(title, message, okText, cancelText ?? "Cancel") == okText;
        }

        public async Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
        {
            bool ok = await ConfirmAsync(config.Message, config.Title, config.OkText, config.CancelText);
            config.OnAction?.Invoke(ok);
            return ok;
        }

        public async Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
            => await Dialogs.Choose(title, null, buttons.Concat(new[] { destructive, cancel }).ToArray()) ?? cancel;

        /// <summary>
        /// Unlike Acr.UserDialogs, where Ok reports which button was pressed, here an empty answer
        /// counts as cancel, so OK with empty text gives Ok false.
        /// </summary>
        public async Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null)
        {
            string text = await Terminal.Ask(string.Join("\n", new[] { title, message, string.IsNullOrEmpty(placeholder) ? null : $"({placeholder})" }.Where(t => !string.IsNullOrEmpty(t))));
            return new PromptResult { Ok = !string.IsNullOrEmpty(text), Text = text ?? "" };
        }

        public async Task<LoginResult> LoginAsync(LoginConfig config, CancellationToken? cancelToken = null)
        {
            string login = await Terminal.Ask(string.Join("\n", config.Title, config.Message, $"{config.LoginPlaceholder} ({config.LoginValue}):"));
            if (string.IsNullOrEmpty(login))
                return new LoginResult { Ok = false, LoginText = "", Password = "" };
            string password = await Terminal.Ask("password:");
            return new LoginResult { Ok = password != null, LoginText = login, Password = password ?? "" };
        }

        public IDisposable Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
            => Progress(title, onCancel, cancelText, show, maskType);

        /// <summary>
        /// This stub gives back the shared UserDialogs instance rather than a new dialog, so every
        /// caller shares one PercentComplete, and setting it prints nothing.
        /// </summary>
        public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            if (show)
                ShowLoading(title);
            return this;
        }

        public void ShowLoading(string title = null, MaskType? maskType = null) => Terminal.Out.WriteLine($"[loading] {title}");

        /// <summary>
        /// Empty here, while Acr.UserDialogs dismisses the loading dialog.
        /// </summary>
        public void HideLoading() { }

        /// <summary>
        /// Duration is ignored, and disposing the result does nothing.
        /// </summary>
        public IDisposable Toast(ToastConfig cfg)
        {
            Terminal.Out.WriteLine($"[toast] {cfg.Message}");
            return this;
        }

        public int PercentComplete { get; set; }

        public void Dispose() { }
    }
}
