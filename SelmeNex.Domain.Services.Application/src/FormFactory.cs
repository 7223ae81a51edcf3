/*
 * Wraps Windows Forms for the rest of the app: forms are made by a delegate given at construction,
 * and the class can run a form's message loop, show message boxes and show modal dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	public class FormFactory : IFormFactory
	{
		private readonly Func<Type, IDictionary<string, object>, IAppForm> _factoryFunc;

		public FormFactory(Func<Type, IDictionary<string, object>, IAppForm> factoryFunc)
		{
			if (factoryFunc == null)
			{
				throw new ArgumentNullException("factoryFunc");
			}
			_factoryFunc = factoryFunc;
		}

		public TForm Create<TForm>() where TForm : IAppForm
		{
			return Create<TForm>(new Dictionary<string, object>());
		}

		public TForm Create<TForm>(IReadOnlyDictionary<string, object> args) where TForm : IAppForm
		{
			// A Dictionary argument is passed as the same instance and any other dictionary is
			// copied; a null args throws from ToDictionary.
			var form =  (TForm)_factoryFunc(typeof(TForm), (args as Dictionary<string, object>) ?? args.ToDictionary(k => k.Key, v => v.Value));

			if (form == null)
			{
				throw new Exception($"Unable to create form of type \"{typeof(TForm).FullName}\"");
			}

			return form;
		}

		public void Show(IAppForm extendsFromForm)
		{
			// Blocks the caller until this form closes.
			global::System.Windows.Forms.Application.Run((Form)extendsFromForm);
		}

		public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner = null)
		{
			return MessageBox.Show(owner, text, caption, buttons, icon);
		}

		/// <summary>
		/// Must run before the first window is created; SetCompatibleTextRenderingDefault throws
		/// once any window exists.
		/// </summary>
		public void Init()
		{
			global::System.Windows.Forms.Application.EnableVisualStyles();
			global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		}


		public DialogResult ShowDialogOnHost(IAppForm dialog, IAppForm host)
		{
			// The host becomes the owner only if it is a Control; otherwise null is passed.
			return dialog.ShowDialog(host as Control);
		}
	}
}
