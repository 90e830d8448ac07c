/*
 * Runs a modal sheet that creates one staff member from a name, email, role, login flag and
 * pre-generated password, then swaps the sheet body for a result view. ShowAsync keeps the flow's
 * state in locals (role, hasLogin, busy, created) shared by local functions: RenderRoles redraws
 * the role chips, SetBusy recomputes enablement and password-row visibility, setError shows errors
 * and the attach option, Send validates and calls CreateAsync, and ShowDone builds the result
 * view. The main button sends until created is set and then closes the dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Staff;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Staff
{
	/// <summary>
	/// Invite-or-create flow: one sheet collects everything, then one create
	/// call. If the address is already taken, an option to attach the existing
	/// account appears. The success view offers to copy the password or send an invite.
	/// </summary>
	internal static class StaffInviteDialog
	{
		public static async Task ShowAsync(StaffScreen screen, StaffController c)
		{
			var life = screen.Session.Life;
			var role = "waiter";
			var hasLogin = true;
			var busy = false;
			StaffEmployee? created = null;
			TextBox name = Field(BusinessStrings.StaffInviteName).TestId("staff-new-name");
			TextBox email = Field(BusinessStrings.StaffInviteEmail).TestId("staff-new-email");
			TextBox password = Field(BusinessStrings.StaffInvitePassword).TestId("staff-new-password");
			password.Text = StaffCredentials.GeneratePassword();
			var roles = new WrapPanel();
			var hasLoginCheck = new CheckBox { Content = BusinessStrings.StaffInviteHasLogin, IsChecked = true }
				.TestId("staff-has-login");
			hasLoginCheck.MinHeight = 36;
			hasLoginCheck.VerticalContentAlignment = VerticalAlignment.Center;
			DockPanel passwordRow = new() { Margin = new Thickness(0, 8, 0, 0) };
			Button generate = Ux.IconButton("\uE72C", BusinessStrings.StaffGeneratePassword, null, () => password.Text = StaffCredentials.GeneratePassword());
			DockPanel.SetDock(generate, Dock.Right);
			passwordRow.Children.Add(generate);
			passwordRow.Children.Add(Labeled(BusinessStrings.StaffInvitePassword, password));
			var error = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				Foreground = Ux.Rgb(0xDC2626, 1),
				Margin = new Thickness(0, 10, 0, 0),
				Visibility = Visibility.Collapsed
			};
			// Placeholder so the attach button's handler can forward to this delegate; it is
			// replaced with a call to Send(true) once Send exists.
			System.Action attachExisting = () => { };
			var attach = Ux.Button(BusinessStrings.StaffAttachExisting, "staff-attach-existing", () => attachExisting(), ButtonKind.Normal);
			attach.HorizontalAlignment = HorizontalAlignment.Stretch;
			attach.Margin = new Thickness(0, 6, 0, 0);
			StackPanel attachBox = new() { Visibility = Visibility.Collapsed };
			attachBox.Children.Add(Ux.Caption(BusinessStrings.StaffAttachHint));
			attachBox.Children.Add(attach);

			var body = new StackPanel { MinWidth = 440, MaxWidth = 560 };
			body.Children.Add(Labeled(BusinessStrings.StaffInviteName, name));
			body.Children.Add(Labeled(BusinessStrings.StaffInviteEmail, email));
			var roleLabel = Ux.Caption(BusinessStrings.StaffRole);
			roleLabel.Margin = new Thickness(0, 10, 0, 4);
			body.Children.Add(roleLabel);
			body.Children.Add(roles);
			hasLoginCheck.Margin = new Thickness(0, 10, 0, 0);
			body.Children.Add(hasLoginCheck);
			body.Children.Add(Ux.Caption(BusinessStrings.StaffInviteHasLoginHint));
			body.Children.Add(passwordRow);
			body.Children.Add(error);
			body.Children.Add(attachBox);

			var action = new LoadingButton { Label = BusinessStrings.StaffCreate }.TestId("staff-create");
			var dialog = new StaffSheetDialog
			{
				Title = BusinessStrings.StaffInviteTitle,
				Content = new ScrollViewer { Content = body, MaxHeight = 640, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
				SecondaryText = BusinessStrings.Cancel,
				CloseOnBackdrop = false,
				Action = action
			};

			void RenderRoles()
			{
				roles.Children.Clear();
				foreach (var r in StaffRoles.All)
				{
					var t = r;
					// Each chip click stores its role and redraws all chips, so only the current
					// role shows as selected; before any click the role is waiter.
					roles.Children.Add(Ux.Chip(StaffScreen.TierLabel(r), role == r, "staff-role-" + r, () =>
					{
						role = t;
						RenderRoles();
					}));
				}
			}

			void SetBusy()
			{
				action.IsLoading = busy;
				// Before creation the main button needs a non-blank trimmed name; after creation
				// it stays enabled whatever the name, since it then only closes the dialog.
				action.IsEnabled = !busy && (created is not null || name.Text.Trim().Length > 0);
				attach.IsEnabled = !busy;
				passwordRow.Visibility = hasLogin ? Visibility.Visible : Visibility.Collapsed;
			}

			void setError(string? text, bool attachable)
			{
				error.Text = text ?? "";
				error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
				attachBox.Visibility = attachable ? Visibility.Visible : Visibility.Collapsed;
			}

			async Task Send(bool attachExisting)
			{
				// Ignores calls while a create request is running.
				if (busy){ return; }
				setError(null, false);
				// Validation runs before busy is set, so a rejected form never shows the loading
				// state; how the rule depends on hasLogin and attachExisting is decided by
				// ValidateInvite.
				var v = StaffController.ValidateInvite(hasLogin, email.Text, password.Text, attachExisting);
				if (v is not null)
				{
					setError(StaffScreen.ErrorText(v.Value), false);
					return;
				}
				busy = true;
				SetBusy();
				// Name and email are trimmed; the password is sent as typed.
				var r = await c.CreateAsync(name.Text.Trim(), email.Text.Trim(), role, password.Text, hasLogin, attachExisting, life);
				switch (r)
				{
					case StaffResult<StaffEmployee>.Ok ok:
						created = ok.Value;
						ShowDone(ok.Value);
						break;
					case StaffResult<StaffEmployee>.Err err:
						// Only an error marked Attachable reveals the attach-existing option; any
						// later send hides it again through the setError(null, false) above.
						setError(StaffScreen.ErrorText(err.Code), err.Attachable);
						break;
				}
				// busy is reset on both outcomes; after success SetBusy enables the relabelled
				// Done button because created is set.
				busy = false;
				SetBusy();
			}

			void ShowDone(StaffEmployee done)
			{
				action.Label = BusinessStrings.Done;
				TextBlock message;
				var panel = new StackPanel { MinWidth = 440, MaxWidth = 560 };
				// Falls back to the email, or an empty string, when the trimmed name is blank.
				panel.Children.Add(Ux.Text($"{BusinessStrings.StaffCreated}: {(done.Name.Trim().Length > 0 ? done.Name : (done.Email ?? ""))}", "Garvora.Text.Body", null, false, true));
				message = new TextBlock
				{
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 10, 0, 0),
					Visibility = Visibility.Collapsed,
				};
				message.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Text.Muted");
				void SetMessage(string text)
				{
					message.Text = text;
					message.Visibility = Visibility.Visible;
				}
				// Copy and invite actions appear only for an account with login enabled and a
				// non-blank email.
				if (done.LoginEnabled && !string.IsNullOrWhiteSpace(done.Email))
				{
					// The copy action uses this captured value rather than the field, so a manual
					// invite below can swap in the server's temporary password.
					var pwd = password.Text;
					var copy = Ux.Button(BusinessStrings.StaffCopyPassword, "staff-copy-password", () =>
					{
						if (StaffDetailDialog.Copy(pwd))
						{
							SetMessage(BusinessStrings.StaffPasswordCopied);
						}
					});
					copy.HorizontalAlignment = HorizontalAlignment.Stretch;
					copy.Margin = new Thickness(0, 12, 0, 0);
					panel.Children.Add(copy);
					// Declared before assignment so the async handler can refer to its own button
					// to disable and re-enable it.
					Button send = null!;
					send = Ux.Button(BusinessStrings.StaffSendInvite, "staff-created-invite", async () =>
					{
						send.IsEnabled = false;
						var res = await c.InviteAsync(done.Sub, life);
						switch (res)
						{
							case StaffResult<StaffInvite>.Ok ok:
							{
								var inv = ok.Value;
								if (inv.IsManual)
								{
									// A manual invite keeps the previous password unless a
									// non-empty temporary one came back, and then shows
									// StaffErrMailFailed.
									pwd = inv.TempPassword.Length > 0 ? inv.TempPassword : pwd;
									SetMessage(BusinessStrings.StaffErrMailFailed);
								}
								else
								{
									// Shows the address the server reports, or the employee's
									// email when SentTo is empty.
									SetMessage(BusinessStrings.StaffInviteSent + " " + (inv.SentTo.Length > 0 ? inv.SentTo : done.Email));
								}
								break;
							}
							case StaffResult<StaffInvite>.Err err:
								SetMessage(StaffScreen.ErrorText(err.Code));
								break;
						}
						send.IsEnabled = true;
					});
					send.HorizontalAlignment = HorizontalAlignment.Stretch;
					send.Margin = new Thickness(0, 8, 0, 0);
					panel.Children.Add(send);
				}
				panel.Children.Add(message);
				dialog.Content = panel;
				// Hides the Cancel button, leaving the main button as the way out.
				dialog.ShowSecondary = false;
			}

			// After success the same button closes the dialog with a true result instead of
			// sending again.
			action.Click += (_, _) =>
			{
				if (created is not null)
				{
					dialog.RequestClose(true);
					return;
				}
				_ = Send(false);
			};
			attachExisting = () => _ = Send(true);
			name.TextChanged += (_, _) => SetBusy();
			hasLoginCheck.Checked += (_, _) => { hasLogin = true; SetBusy(); };
			hasLoginCheck.Unchecked += (_, _) => { hasLogin = false; SetBusy(); };
			// Initial chips and button states must be set before showing, since the handlers only
			// run on later changes.
			RenderRoles();
			SetBusy();
			await GarvoraDialogs.ShowAsync(screen, dialog);
		}

		private static TextBox Field(string name)
		{
			var box = new TextBox { Padding = new Thickness(6), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
			// Sets the accessible name from the label text.
			return box.A11yName(name);
		}

		private static StackPanel Labeled(string label, TextBox box)
		{
			var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
			panel.Children.Add(Ux.Caption(label));
			panel.Children.Add(box);
			return panel;
		}
	}
}
