/*
 * Builds the buttons for a dialog or wizard footer from a ButtonOptions flag set, either into the
 * bindable ButtonCollection or straight into a StackPanel. Each button is tagged with its single
 * flag and wired to a command that is created once and reused. It is also bound to
 * ButtonDisableOptions and ButtonInvisibleOptions through the nested converters, so setting those
 * flag properties later disables or hides it. A click records a ButtonResult, asks ButtonAction
 * whether to go on, then calls CloseAction. Caption resource keys kept in _dicBtnTitleKey stay in
 * force for buttons created afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvviVio.MVVM.ViewModels
{
    /// <summary>
    /// Each single-button value is a distinct power of two so values combine with |; the last five
    /// members are ready-made sets, e.g. YesNoCancel = 2|4|8 = 14.
    /// </summary>
    [Flags]
    public enum ButtonOptions
    {
        OK = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Next = 16,
        Previous = 32,
        Finish = 64,
        OKCancel  = OK | Cancel,
        YesNo = Yes | No,
        YesNoCancel = Yes | No | Cancel,
        WizardAll = Cancel | Next | Previous | Finish,
        WizardNoBack = Cancel | Next | Finish,
    }

    /// <summary>
    /// Cancel is 0, so a Result that no click has set reads as Cancel.
    /// </summary>
    public enum ButtonResult
    {
        Cancel = 0,
        OK,
        Yes,
        No,
        Next,
        Previous,
        Finish,
    }
    public class DialogButtonsViewModel:ViewModelBase
    {
        /// <summary>
        /// Holds the Button controls themselves, each tagged with its ButtonOptions value; the
        /// title and picture methods find buttons by casting that tag, which throws for a button
        /// without such a tag.
        /// </summary>
        public ObservableCollection<Button> ButtonCollection { get; set; }
        /// <summary>
        /// Set by ButtonExecute before ButtonAction runs, so the callback and code after
        /// CloseAction can read which button was pressed.
        /// </summary>
        public ButtonResult Result { get; set; }

        public Action CloseAction { get; set; }
        /// <summary>
        /// Gets the clicked result and returns true to let the dialog close or false to keep it
        /// open; when null, every click closes.
        /// </summary>
        public Func<ButtonResult,bool> ButtonAction { get; set; }

        private ButtonOptions _nDisableOptions;
        /// <summary>
        /// A button whose flag is set here is disabled through its IsEnabled binding, which this
        /// change notification refreshes; e.g. OK | Cancel disables those two and leaves Next
        /// enabled.
        /// </summary>
        public ButtonOptions ButtonDisableOptions
        {
            get
            {
                return _nDisableOptions;
            }
            set
            {
                _nDisableOptions = value;
                this.OnPropertyChanged("ButtonDisableOptions");
            }
        }

        private ButtonOptions _nInvisibleOptions;
        /// <summary>
        /// Works like ButtonDisableOptions, but a set flag collapses the button, so it takes no
        /// space in the layout.
        /// </summary>
        public ButtonOptions ButtonInvisibleOptions
        {
            get
            {
                return _nInvisibleOptions;
            }
            set
            {
                _nInvisibleOptions = value;
                this.OnPropertyChanged("ButtonInvisibleOptions");
            }
        }
        /// <summary>
        /// Each command is created on first access and then reused, so rebuilt buttons share it;
        /// each one only forwards its fixed result to ButtonExecute.
        /// </summary>
        private CommandBase _okCommand;
        public CommandBase OKCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.OK);
                    });
                }
                return _okCommand;
            }
        }

        private CommandBase _yesCommand;
        public CommandBase YesCommand
        {
            get
            {
                if (_yesCommand == null)
                {
                    _yesCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.Yes);
                    });
                }
                return _yesCommand;
            }
        }

        private CommandBase _noCommand;
        public CommandBase NoCommand
        {
            get
            {
                if (_noCommand == null)
                {
                    _noCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.No);
                    });
                }
                return _noCommand;
            }
        }

        private CommandBase _nextCommand;
        public CommandBase NextCommand
        {
            get
            {
                if (_nextCommand == null)
                {
                    _nextCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.Next);
                    });
                }
                return _nextCommand;
            }
        }

        private CommandBase _previousCommand;
        public CommandBase PreviousCommand
        {
            get
            {
                if (_previousCommand == null)
                {
                    _previousCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.Previous);
                    });
                }
                return _previousCommand;
            }
        }

        private CommandBase _finishCommand;
        public CommandBase FinishCommand
        {
            get
            {
                if (_finishCommand == null)
                {
                    _finishCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.Finish);
                    });
                }
                return _finishCommand;
            }
        }

        private CommandBase _cancelCommand;
        public CommandBase CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new CommandBase((param) =>
                    {
                        this.ButtonExecute(ButtonResult.Cancel);
                    });
                }
                return _cancelCommand;
            }
        }

        /// <summary>
        /// Maps a button flag to the resource key for its caption; entries survive rebuilds, so
        /// Create_Button applies them to new buttons for that flag.
        /// </summary>
        private Dictionary<ButtonOptions,string> _dicBtnTitleKey = new Dictionary<ButtonOptions,string>();
        /// <summary>
        /// The panel is cleared and filled first; its Button children are then copied into
        /// ButtonCollection, so both refer to the same Button objects.
        /// </summary>
        public DialogButtonsViewModel(StackPanel buttonPanel,ButtonOptions options)
        {
            this.Build_Button_List(buttonPanel,options);
            ButtonCollection = new ObservableCollection<Button>(buttonPanel.Children.OfType<Button>());
        }
        /// <summary>
        /// The collection must exist before Build_Button_List, which clears and adds to it.
        /// </summary>
        public DialogButtonsViewModel(ButtonOptions options)
        {
            ButtonCollection = new ObservableCollection<Button>();
            this.Build_Button_List(options);
        }

        /// <summary>
        /// Stores the key first so later rebuilds keep it, then points the first matching button's
        /// content at that resource, so the caption follows the resource if it changes; with no
        /// match only the key is stored.
        /// </summary>
        public void Set_Button_Title(ButtonOptions option,string resourcekey)
        {
            _dicBtnTitleKey[option] = resourcekey;
            foreach (Button ctrl in ButtonCollection)
            {
                if (option == (ButtonOptions)(ctrl.Tag))
                {
                    ctrl.SetResourceReference(Button.ContentProperty,_dicBtnTitleKey[option]);
                    break;
                }
            }
        }

        /// <summary>
        /// Turns the matching button into a fixed 202 by 46 picture button with no border and an
        /// image background loaded from URL, which must be absolute or the Uri constructor throws.
        /// </summary>
        public void Set_Button_Oauth_Picture_On(ButtonOptions option, string resourcekey, string URL)
        {
            _dicBtnTitleKey[option] = resourcekey;
            foreach (Button ctrl in ButtonCollection)
            {
                if (option == (ButtonOptions)(ctrl.Tag))
                {
                    ctrl.SetResourceReference(Button.ContentProperty, "");
                    ctrl.MaxWidth = 202;
                    ctrl.Width = 202;
                    ctrl.Height = 46;
                    ctrl.BorderBrush = null;
                    ImageBrush brush = new ImageBrush();
                    brush.ImageSource = new BitmapImage(new Uri(URL, UriKind.Absolute));
                    ctrl.Background = brush;
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces the matching button with a freshly built one, which drops the picture, size and
        /// border; the stored key gives it resourcekey as caption, and the indexer raises a replace
        /// notification for bound views.
        /// </summary>
        public void Set_Button_Oauth_Picture_Off(ButtonOptions option, string resourcekey)
        {
            _dicBtnTitleKey[option] = resourcekey;
            for (int i = 0; i < ButtonCollection.Count; i++)
            {
                if (option == (ButtonOptions)(ButtonCollection[i].Tag))
                {
                    ButtonCollection[i] = this.Create_Button(option, resourcekey);
                    break;
                }
            }
        }

        /// <summary>
        /// Fills in a fixed order, OK, Yes, No, Previous, Next, Finish, Cancel, which is not flag
        /// order (Previous is 32, Next is 16). Example: WizardNoBack gives Next, Finish, Cancel;
        /// options of 0 leave the collection empty.
        /// </summary>
        public void Build_Button_List(ButtonOptions options)
        {
            ButtonCollection.Clear();
            if (options.HasFlag(ButtonOptions.OK))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.OK, "OK"));
            }
            if (options.HasFlag(ButtonOptions.Yes))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.Yes, "Yes"));
            }
            if (options.HasFlag(ButtonOptions.No))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.No, "No"));
            }
            if (options.HasFlag(ButtonOptions.Previous))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.Previous, "Previous"));
            }
            if (options.HasFlag(ButtonOptions.Next))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.Next, "Next"));
            }
            if (options.HasFlag(ButtonOptions.Finish))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.Finish, "Finish"));
            }
            if (options.HasFlag(ButtonOptions.Cancel))
            {
                ButtonCollection.Add(this.Create_Button(ButtonOptions.Cancel, "Cancel"));
            }
        }

        /// <summary>
        /// Same buttons and order as the collection overload, but put into the panel's children;
        /// ButtonCollection is left alone.
        /// </summary>
        public void Build_Button_List(StackPanel buttonPanel, ButtonOptions options)
        {
            buttonPanel.Children.Clear();
            if (options.HasFlag(ButtonOptions.OK))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.OK, "OK"));
            }
            if (options.HasFlag(ButtonOptions.Yes))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.Yes, "Yes"));
            }
            if (options.HasFlag(ButtonOptions.No))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.No, "No"));
            }
            if (options.HasFlag(ButtonOptions.Previous))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.Previous, "Previous"));
            }
            if (options.HasFlag(ButtonOptions.Next))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.Next, "Next"));
            }
            if (options.HasFlag(ButtonOptions.Finish))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.Finish, "Finish"));
            }
            if (options.HasFlag(ButtonOptions.Cancel))
            {
                buttonPanel.Children.Add(this.Create_Button(ButtonOptions.Cancel, "Cancel"));
            }
        }

        /// <summary>
        /// Example: if ButtonAction returns false for Next, clicking Next sets Result to Next and
        /// keeps the dialog open; if ButtonAction is null, any click calls CloseAction when one is
        /// set.
        /// </summary>
        private void ButtonExecute(ButtonResult result)
        {
            this.Result = result;
            if(ButtonAction == null || ButtonAction(result))
            {
                if(CloseAction != null)
                    CloseAction();
            }
        }
        /// <summary>
        /// The literal title is only a fallback that a stored key replaces with a resource
        /// reference. Both bindings have no explicit source, so they resolve against the button's
        /// DataContext, which needs ButtonDisableOptions and ButtonInvisibleOptions for disabling
        /// and hiding to work.
        /// </summary>
        private Button Create_Button(ButtonOptions option,string strTitle)
        {
            Button button = new Button();
            button.Content = strTitle;
            button.Tag = option;
            
            button.Margin = new Thickness(20, 0, 0, 0);
            Binding binding = new Binding("ButtonDisableOptions");
            binding.Converter = new ButtnEnableStatusConverter();
            binding.ConverterParameter = option;
            button.SetBinding(Button.IsEnabledProperty, binding);
            binding = new Binding("ButtonInvisibleOptions");
            binding.Converter = new ButtnVisibilityConverter();
            binding.ConverterParameter = option;
            button.SetBinding(Button.VisibilityProperty, binding);

            if (_dicBtnTitleKey.ContainsKey(option))
            {
                button.SetResourceReference(Button.ContentProperty, _dicBtnTitleKey[option]);
            }
            // IsDefault lets Enter trigger OK, Yes, Next or Finish; IsCancel lets Escape trigger
            // No or Cancel; Previous gets neither. A value outside these cases gives a button with
            // no command.
            switch (option)
            {
                case ButtonOptions.OK:
                    {
                        button.Command = this.OKCommand;
                        button.IsDefault = true;
                        break;
                    }
                case ButtonOptions.Yes:
                    {
                        button.Command = this.YesCommand;
                        button.IsDefault = true;
                        break;
                    }
                case ButtonOptions.No:
                    {
                        button.Command = this.NoCommand;
                        button.IsCancel = true;
                        break;
                    }
                case ButtonOptions.Next:
                    {
                        button.Command = this.NextCommand;
                        button.IsDefault = true;
                        break;
                    }
                case ButtonOptions.Previous:
                    {
                        button.Command = this.PreviousCommand;
                        break;
                    }
                case ButtonOptions.Finish:
                    {
                        button.Command = this.FinishCommand;
                        button.IsDefault = true;
                        break;
                    }
                case ButtonOptions.Cancel:
                    {
                        button.Command = this.CancelCommand;
                        button.IsCancel = true;
                        break;
                    }
            }
            return button;
        }

        /// <summary>
        /// The parameter is the button's own flag; the result is false (disabled) when the bound
        /// set contains it, e.g. value Cancel|Next with parameter Next gives false, with parameter
        /// OK gives true. Only one-way binding is supported.
        /// </summary>
        public class ButtnEnableStatusConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                                      CultureInfo culture)
            {
                ButtonOptions val = (ButtonOptions)value;
                ButtonOptions par = (ButtonOptions)parameter;
                if (val.HasFlag(par))
                    return false;
                else
                    return true;
            }

            public object ConvertBack(object value, Type targetType,
                                          object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps a contained flag to Collapsed and any other flag to Visible, e.g. value YesNo hides
        /// Yes and No but shows Cancel.
        /// </summary>
        public class ButtnVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                                      CultureInfo culture)
            {
                ButtonOptions val = (ButtonOptions)value;
                ButtonOptions par = (ButtonOptions)parameter;
                if (val.HasFlag(par))
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }

            public object ConvertBack(object value, Type targetType,
                                          object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
