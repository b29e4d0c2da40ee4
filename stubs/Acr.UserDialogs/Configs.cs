// Stands in for the Acr.UserDialogs package: the dialog configurations the app fills in.
using System;
using System.Collections.Generic;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        None,
        Black
    }

    public enum InputType
    {
        Default,
        PositiveInteger
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public bool IsDeterministic { get; set; }
        public MaskType MaskType { get; set; }
    }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";

        public ConfirmConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public ConfirmConfig SetMessage(string message)
        {
            Message = message;
            return this;
        }

        public ConfirmConfig SetOkText(string text)
        {
            OkText = text;
            return this;
        }

        public ConfirmConfig SetCancelText(string text)
        {
            CancelText = text;
            return this;
        }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public InputType InputType { get; set; }
        public int? MaxLength { get; set; }
        public Action<PromptTextChangedArgs> OnTextChanged { get; set; }
        public Action<PromptResult> OnAction { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string value)
        {
            Ok = ok;
            Value = value;
        }

        public bool Ok { get; }
        public string Value { get; }
    }

    public class PromptTextChangedArgs
    {
        public string Value { get; set; }
        public bool IsValid { get; set; } = true;
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; } = new List<ActionSheetOption>();

        public ActionSheetConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        /// <summary>
        /// The icon argument is dropped here and each option keeps only its text and action; the
        /// Acr.UserDialogs Add passes the icon on to the option.
        /// </summary>
        public ActionSheetConfig Add(string text, Action action = null, string icon = null)
        {
            Options.Add(new ActionSheetOption(text, action));
            return this;
        }
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);
        public System.Drawing.Color? MessageTextColor { get; set; }
        public System.Drawing.Color? BackgroundColor { get; set; }
    }
}
