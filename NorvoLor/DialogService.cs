/*
 * Static helpers over the Acr.UserDialogs singleton that show and hide a loading indicator, show
 * toasts prefixed "Error: " or "Success: ", and ask a yes/no question. The loading indicator stays
 * up until HideLoading is called.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace NorvoLor
{
    public class DialogService
    {
        public static void ShowLoading()
        {
            UserDialogs.Instance.ShowLoading();
        }
        public static void ShowLoading(string loadingMessage)
        {
            UserDialogs.Instance.ShowLoading(loadingMessage);
        }

        public static void HideLoading()
        {
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Keeps the toast up for a fixed 3000 milliseconds, the same as the one-argument
        /// ShowSuccess.
        /// </summary>
        public static void ShowError(string errorMessage)
        {
            var toastConfig = new ToastConfig("Error: " + errorMessage);
            toastConfig.SetDuration(3000);
            UserDialogs.Instance.Toast(toastConfig);
        }
        public static void ShowSuccess(string successMessage)
        {
            var toastConfig = new ToastConfig("Success: " + successMessage);
            toastConfig.SetDuration(3000);
            UserDialogs.Instance.Toast(toastConfig);
        }

        /// <summary>
        /// Works like the one-argument overload, but the caller gives the duration in milliseconds
        /// instead of the fixed 3000.
        /// </summary>
        public static void ShowSuccess(string successMessage, int timeOut)
        {
            var toastConfig = new ToastConfig("Success: " + successMessage);
            toastConfig.SetDuration(timeOut);
            UserDialogs.Instance.Toast(toastConfig);
        }
        /// <summary>
        /// onConfirm gets true when the OK button is chosen and false on cancel; the returned task
        /// completes once the dialog closes.
        /// </summary>
        public static async Task ShowConfirm(string title, string message, string okText, string cancelText, Action<bool> onConfirm)
        {
            var confirm = new ConfirmConfig
            {
                OkText = okText,
                CancelText = cancelText,
                Message = message,
                Title = title
            };
            confirm.SetAction(onConfirm);
            await UserDialogs.Instance.ConfirmAsync(confirm);
        }
    }

}
