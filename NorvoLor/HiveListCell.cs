/*
 * Builds a hive list row from five labels that bindable properties fill, with two tap areas and a
 * context action. Tapping the conditions block sends the bound HiveAddress as a "HiveSelected"
 * message. Tapping the name block prompts for a name and saves it through UpdateDevice. The Delete
 * action confirms, removes the device with its log data, and sets App.ListNeedsUpdating.
 * HiveAddress has no change handler and is only read when a gesture fires.
 */
using System;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace NorvoLor
{
    /// <summary>
    /// One row of the hive list: tap the black text for the graph, tap the ID text (the name, or
    /// the address while unnamed) to name the hive, long press to delete the device.
    /// </summary>
    public class HiveListCell : ViewCell
    {
        /// <summary>
        /// heading's text also seeds the rename prompt and the delete confirmation.
        /// </summary>
        readonly Label heading = new Label { FontAttributes = FontAttributes.Bold };
        readonly Label middle = new Label { TextColor = Color.Black };
        readonly Label lower = new Label { TextColor = Color.Black };
        readonly Label bottom = new Label { TextColor = Color.Black };
        readonly Label uuid = new Label { TextColor = Color.Gray };

        /// <summary>
        /// Each change handler copies the new value into its label, so the label follows the cell
        /// whenever it is bound or rebound.
        /// </summary>
        public static readonly BindableProperty HeadingTextProperty = BindableProperty.Create("HeadingText", typeof(string), typeof(HiveListCell), "", propertyChanged: (b, o, n) => ((HiveListCell)b).heading.Text = (string)n);
        public static readonly BindableProperty HeadingTextColorProperty = BindableProperty.Create("HeadingTextColor", typeof(Color), typeof(HiveListCell), Color.Black, propertyChanged: (b, o, n) => ((HiveListCell)b).heading.TextColor = (Color)n);
        public static readonly BindableProperty MiddleTextProperty = BindableProperty.Create("MiddleText", typeof(string), typeof(HiveListCell), "", propertyChanged: (b, o, n) => ((HiveListCell)b).middle.Text = (string)n);
        public static readonly BindableProperty LowerTextProperty = BindableProperty.Create("LowerText", typeof(string), typeof(HiveListCell), "", propertyChanged: (b, o, n) => ((HiveListCell)b).lower.Text = (string)n);
        public static readonly BindableProperty BottomTextProperty = BindableProperty.Create("BottomText", typeof(string), typeof(HiveListCell), "", propertyChanged: (b, o, n) => ((HiveListCell)b).bottom.Text = (string)n);
        public static readonly BindableProperty BottomUUIDProperty = BindableProperty.Create("BottomUUID", typeof(string), typeof(HiveListCell), "", propertyChanged: (b, o, n) => ((HiveListCell)b).uuid.Text = (string)n);
        public static readonly BindableProperty HiveAddressProperty = BindableProperty.Create("HiveAddress", typeof(string), typeof(HiveListCell), "");

        public HiveListCell()
        {
            var conditions = new StackLayout { Children = { middle, lower, bottom } };
            var conditionsTap = new TapGestureRecognizer();
            // The address is read at tap time, so the message carries whatever the cell is bound
            // to then.
            conditionsTap.Tapped += (sender, e) => MessagingCenter.Send<HiveListCell, string>(this, "HiveSelected", (string)GetValue(HiveAddressProperty));
            conditions.GestureRecognizers.Add(conditionsTap);

            var id = new StackLayout { Children = { heading, uuid } };
            var idTap = new TapGestureRecognizer();
            idTap.Tapped += async (sender, e) =>
            {
                // Taken before the dialog, as the list refilling while it is open can unbind the cell.
                string address = (string)GetValue(HiveAddressProperty);
                // The current heading is the prompt's default text, so OK without editing keeps
                // the name.
                PromptResult result = await UserDialogs.Instance.PromptAsync("Enter a name for this hive", "Hive name", "OK", "Cancel", heading.Text, InputType.Default);
                // Only OK saves, and the text goes to UpdateDevice as typed.
                if (result.Ok)
                    await DependencyService.Get<IDataService>().UpdateDevice(address, result.Text);
            };
            id.GestureRecognizers.Add(idTap);

            var deleteItem = new MenuItem { Text = "Delete", IsDestructive = true };
            deleteItem.Clicked += async (sender, e) =>
            {
                string address = (string)GetValue(HiveAddressProperty);
                if (await UserDialogs.Instance.ConfirmAsync("Delete " + heading.Text + " and all of its data?", "Delete device", "Delete", "Cancel"))
                {
                    // Only Address is set on this reading, so the address is all the delete is
                    // given.
                    await DependencyService.Get<IDataService>().DeleteSomeLogDataAndSomeDevice(new NorvoLorReading { Address = address });
                    // The list is not refilled here; the flag marks it for the code that checks
                    // it.
                    App.ListNeedsUpdating = true;
                }
            };
            ContextActions.Add(deleteItem);

            // The name block sits above the conditions block.
            View = new StackLayout { Padding = new Thickness(10, 5), Children = { id, conditions } };
        }
    }
}
