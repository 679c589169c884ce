/*
 * A bindable model for one custom button. Each setter stores a value and raises a change
 * notification only when the new value differs, so bound views are not refreshed needlessly.
 * Assigning ImagePath also switches ImageVisibility to Visible, so the image appears as soon as a
 * path is given.
 */
namespace Lanrilin.Magma.Playout.Controls.Navigation {
	using System.Collections.Generic;
	using System.Windows;
	using MvvmFoundation.Wpf;

	/// <summary>
	/// Model che rappresenta un bottone custom
	/// </summary>
	public class CustomButton : ObservableObject {
		/// <summary>
		/// Testo del bottone
		/// </summary>
		private string _Text;

		/// <summary>
		/// Fa vedere o meno il conrol
		/// </summary>
		private bool _IsVisible = true;

		private string _ImagePath;
		/// <summary>
		/// Starts collapsed so that no image shows until ImagePath is assigned; within this class
		/// nothing sets it back.
		/// </summary>
		private Visibility _ImageVisibility = Visibility.Collapsed;

		private string _XmlSourceUrl;

		/// <summary>
		/// Get-only and created once, so callers fill this same dictionary in place; changing its
		/// entries raises no notification.
		/// </summary>
		public Dictionary<string, object> XsltParameters { get; } = new Dictionary<string, object>();

		/// <summary>
		/// Testo del bottone
		/// </summary>
		public string Text {
			get => _Text;
			set {
				if (_Text == value) {
					return;
				}
				_Text = value;
				RaisePropertyChanged("Text");
			}
		}

		public bool IsVisible {
			get => _IsVisible;
			set {
				if (_IsVisible == value) {
					return;
				}
				_IsVisible = value;
				RaisePropertyChanged("IsVisible");
			}
		}

		public string ImagePath {
			get => _ImagePath;
			set {
				if (_ImagePath == value) {
					return;
				}
				_ImagePath = value;
				// Raised before the ImagePath notification, so listeners see the visibility change
				// first; moving from a path to null also counts as a change and still sets
				// Visible.
				ImageVisibility = Visibility.Visible;
				RaisePropertyChanged("ImagePath");
			}
		}

		public Visibility ImageVisibility {
			get => _ImageVisibility;
			set {
				if (_ImageVisibility == value) {
					return;
				}
				_ImageVisibility = value;
				RaisePropertyChanged("ImageVisibility");
			}
		}

		public string XmlSourceUrl {
			get => _XmlSourceUrl;
			set {
				if (_XmlSourceUrl == value) {
					return;
				}
				_XmlSourceUrl = value;
				RaisePropertyChanged("XmlSourceUrl");
			}
		}

		private bool _confirmationRequest;

		public bool ConfirmationRequest {
			get => _confirmationRequest;
			set {
				if (_confirmationRequest == value) {
					return;
				}
				_confirmationRequest = value;
				RaisePropertyChanged("ConfirmationRequest");
			}
		}
	}
}
