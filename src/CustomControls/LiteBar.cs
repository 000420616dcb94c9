using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A tool bar of glyph buttons (in its Orientation). A tap on an enabled button runs
    /// ActionCommand with the button's Item.
    /// </summary>
    public class LiteBar : StackLayout
    {
        private readonly List<Item> _items = new List<Item>();

        /// <summary>
        /// One button: ids given by the page and its view.
        /// </summary>
        public class Item
        {
            public int Id { get; set; }
            public int GroupId { get; set; }
            public int ChoiceId { get; set; }
            public View Body { get; set; }

            public bool IsVisible
            {
                get => Body.IsVisible;
                set => Body.IsVisible = value;
            }
        }

        /// <summary>
        /// Run with the tapped Item.
        /// </summary>
        public ICommand ActionCommand { get; set; }

        /// <summary>
        /// Adds a glyph button (shown after Rebuild) and returns its label.
        /// </summary>
        public Label AddButton(string glyph, int id, int groupId, int choiceId)
        {
            var label = new Label { Text = glyph, Margin = 5, HorizontalTextAlignment = TextAlignment.Center };
            label.SetDynamicResource(StyleProperty, "IconLabel");
            var item = new Item { Id = id, GroupId = groupId, ChoiceId = choiceId, Body = label };
            label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => OnTapped(item)) });
            _items.Add(item);
            return label;
        }

        /// <summary>
        /// Shows the added buttons in order.
        /// </summary>
        public void Rebuild()
        {
            Children.Clear();
            foreach (var item in _items)
            {
                Children.Add(item.Body);
            }
        }

        /// <summary>
        /// The view of the first button with the id.
        /// </summary>
        public VisualElement FindButtonById(int id) => _items.First(i => i.Id == id).Body;

        /// <summary>
        /// Runs the action on every item that matches.
        /// </summary>
        public void ForEachItem(Func<Item, bool> predicate, Action<Item> action)
        {
            foreach (var item in _items.Where(predicate))
            {
                action(item);
            }
        }

        private void OnTapped(Item item)
        {
            if (item.Body.IsEnabled && ActionCommand?.CanExecute(item) == true)
            {
                ActionCommand.Execute(item);
            }
        }
    }
}
