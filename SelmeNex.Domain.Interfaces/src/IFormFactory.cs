/*
 * Creates forms by type, optionally with named arguments, and shows forms, message boxes and
 * dialogs on a host. Init prepares the factory. The generic constraint limits creation to IAppForm
 * types.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    public interface IFormFactory
    {
        TForm Create<TForm>() where TForm : IAppForm;

        TForm Create<TForm>(IReadOnlyDictionary<string, object> args)
            where TForm : IAppForm;

        void Show(IAppForm extendsFromForm);

        /// <summary>
        /// The owner window is optional and defaults to null.
        /// </summary>
        DialogResult ShowMessage(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            IWin32Window owner = null);

        void Init();

        DialogResult ShowDialogOnHost(IAppForm dialog, IAppForm host);
    }
}
