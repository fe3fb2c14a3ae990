/*
 * Renders the page for adding and removing extra FocusLynx hubs, and forwards its button clicks to
 * DeviceInstanceManager, which holds the hub list keyed by integer. Hub key 0 is the default hub:
 * it is shown as "Hub 1", it is left out of the removal list, and it cannot be removed.
 * SelectedHub and EnableRemove hold the page's state. They are set through two-way bindings in
 * BuildRenderTree, and AddHub, RemoveHub and OnInitialized move SelectedHub after the hub list
 * changes. Each change to the list is reported by a toast and by notifying MenuRefreshService so
 * the side menu rebuilds.
 */
using Blazored.Toast.Services;
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalrobex.FocuserManager;
using System;
using System.Linq;

namespace FocusLynx.Alpaca.Pages
{
    /// <summary>
    /// Blazor page to add additional hubs to the server.
    /// </summary>
    [Route("/hubs")]
    public class Hubs : ComponentBase
    {
        /// <summary>
        /// Gets or sets the <see cref="MenuRefreshService"/> to refresh the left hand side menu.
        /// </summary>
        [Inject]
        private MenuRefreshService menuRefresh { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="IToastService"/> to display toasts to the user.
        /// </summary>
        [Inject]
        private IToastService toastService { get; set; }

        /// <summary>
        /// Safety switch bound to the checkbox; the Remove button stays disabled until it is
        /// checked, and RemoveHub clears it again after each attempt.
        /// </summary>
        private bool EnableRemove { get; set; } = false;
        /// <summary>
        /// Inverted form of EnableRemove, because the button's disabled attribute needs the
        /// opposite value.
        /// </summary>
        private bool DisableRemove => !EnableRemove;

        /// <summary>
        /// Renders the add and remove hub sections.
        /// </summary>
        /// <param name="builder">The render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position rather than per rendered element, so
            // Blazor's diffing can match frames between renders.
            builder.OpenElement(0, "fieldset");
            builder.AddMarkupContent(1, "\r\n    <legend>Add additional hubs</legend>\r\n    <p>This driver can allow you to connect multiple FocusLynx Hubs and ThirdLynx modules to the same computer. Each FocusLynx Hub can control up to two focusers. Note that you only need to add additional hubs if you have additional hubs.</p>\r\n    ");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "grid-container-two");
            builder.AddMarkupContent(4, "\r\n        <div class=\"grid-item-right\">\r\n            <span>Add new Hub:</span>\r\n        </div>\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "grid-item-left");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddHub));
            builder.AddAttribute(9, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(10, "Add");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(11, "\r\n\r\n");

            builder.OpenElement(12, "fieldset");
            builder.AddMarkupContent(13, "\r\n    <legend>Remove existing hub</legend>\r\n    <p>You can remove an existing Hub from here if you no longer want to attach it to this computer. You cannot remove Hub 1. Check the box to allow the removal.</p>\r\n    ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "grid-container-two");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "grid-item-right");
            builder.OpenElement(18, "select");
            builder.AddAttribute(19, "style", "width:100%;max-width:11ch;");
            // Two-way binding: the value is formatted for the DOM, and CreateBinder parses the
            // changed string back to an int into SelectedHub; SetUpdatesAttributeName tells the
            // renderer that onchange keeps "value" in sync.
            builder.AddAttribute(20, "value", BindConverter.FormatValue(SelectedHub));
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => SelectedHub = value, SelectedHub));
            builder.SetUpdatesAttributeName("value");
            // Key 0 is skipped so the default hub can never be picked for removal; each option
            // reuses sequence numbers 22 to 25 on every loop pass.
            foreach (var hub in DeviceInstanceManager.Hubs.Where(h => h.Key != 0))
            {
                builder.OpenElement(22, "option");
                builder.AddAttribute(23, "value", hub.Key);
                builder.AddContent(24, "Hub ");
                // Labels are one-based, so key 2 is listed as "Hub 3".
                builder.AddContent(25, hub.Key + 1);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "grid-item-left");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "type", "checkbox");
            // The same binding pattern as the select, here on the checkbox's "checked" attribute
            // with a bool.
            builder.AddAttribute(30, "checked", BindConverter.FormatValue(EnableRemove));
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => EnableRemove = value, EnableRemove));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveHub));
            builder.AddAttribute(34, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddAttribute(35, "disabled", DisableRemove);
            builder.AddContent(36, "Remove");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Selects the last additional hub when the page opens.
        /// </summary>
        protected override void OnInitialized()
        {
            // Preselects the last extra hub in Hubs' enumeration order. The Count > 1 check keeps
            // Last() from running when only the default hub exists, where it would throw on an
            // empty sequence.
            if (SelectedHub == 0 && DeviceInstanceManager.Hubs.Count > 1)
                SelectedHub = DeviceInstanceManager.Hubs.Where(h => h.Key != 0).Last().Key;

            base.OnInitialized();
        }

        public void AddHub()
        {
            try
            {
                // Any exception from creating the instance skips the success toast, the menu
                // refresh and the reselection, and ends in the catch block as an error toast.
                DeviceInstanceManager.AddNewInstance();
                StateHasChanged();
                DisplaySuccess("Added a new Hub.");
                this.menuRefresh.Changed();
                // The new hub is selected so it is ready for removal; because the callback was
                // created with this page as receiver, Blazor renders again after the handler
                // returns, so this late change still appears.
                if (DeviceInstanceManager.Hubs.Count > 1)
                    SelectedHub = DeviceInstanceManager.Hubs.Where(h => h.Key != 0).Last().Key;

            }
            catch (Exception e)
            {
                DisplayError(e.Message);
            }
        }
        public void RemoveHub()
        {
            try
            {
                // A SelectedHub of 0 means no extra hub is selected; it leads to the warning
                // instead of a removal.
                if (SelectedHub != 0) // do not remove hub 1.
                {
                    {
                        // Guards against a key that is no longer in Hubs; in that case nothing is
                        // removed and no toast is shown, but the checkbox is still reset.
                        if (DeviceInstanceManager.Hubs.Any(h => h.Key == SelectedHub))
                        {
                            // The last remaining extra hub is selected afterwards and the list
                            // shows it, so a second Remove removes the hub shown.
                            DeviceInstanceManager.RemoveInstance(SelectedHub);
                            // LastOrDefault yields 0 when no extra hubs remain. For example,
                            // removing key 2 from {0, 1, 2} selects 1, and then removing 1 selects
                            // 0.
                            SelectedHub = DeviceInstanceManager.Hubs.Keys.LastOrDefault(k => k != 0);
                            DisplaySuccess("Removed hub");
                            this.menuRefresh.Changed();
                        }
                        // Cleared on every attempt, so each removal needs the checkbox ticked
                        // again.
                        this.EnableRemove = false;
                        this.StateHasChanged();
                    }
                }
                else
                    this.DisplayWarning("You cannont remove the default hub.");
            }
            catch (Exception e)
            {
                DisplayError(e.Message);
            }
        }

        /// <summary>
        /// Key of the hub chosen in the removal list; 0 means none.
        /// </summary>
        private int SelectedHub { get; set; } = 0;

        /// <summary>
        /// Display an error in the toast.
        /// </summary>
        /// <param name="error">The message to display.</param>
        private void DisplayError(string error)
        {
            // Errors from AddHub and RemoveHub arrive here as the exception message only.
            toastService.ShowError(error);
        }

        /// <summary>
        /// Display a warning in the toast.
        /// </summary>
        /// <param name="message">The message to display.</param>
        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
        }

        /// <summary>
        /// Display a success in the toast.
        /// </summary>
        /// <param name="message">The message to display.</param>
        private void DisplaySuccess(string message)
        {
            toastService.ShowSuccess(message);
        }
    }
}
