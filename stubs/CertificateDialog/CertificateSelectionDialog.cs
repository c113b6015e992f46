// Stand-in for Windows' certificate selection dialog (X509Certificate2UI in System.Security),
// which throws NotImplementedException under Mono. A WinForms dialog lists each certificate of
// the collection, the first one selected; OK (Enter) returns the chosen one, Cancel (Escape) or
// closing returns none.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Only SingleSelection exists in this stub; the enum in System.Security also has
    /// MultiSelection.
    /// </summary>
    public enum X509SelectionFlag { SingleSelection }

    public static class X509Certificate2UI
    {
        /// <summary>
        /// selectionFlag is ignored here, and at most one certificate can ever be chosen, whereas
        /// the Windows dialog lets several be picked under MultiSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            using (Form dialog = new Form { Text = title, Width = 720, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
                list.Columns.Add("Subject", 300);
                list.Columns.Add("Issuer", 260);
                list.Columns.Add("Expires", 120);
                foreach (X509Certificate2 certificate in certificates)
                {
                    list.Items.Add(new ListViewItem(new[] { certificate.Subject, certificate.Issuer, certificate.NotAfter.ToString("d") }) { Tag = certificate });
                }
                if (list.Items.Count > 0) list.Items[0].Selected = true;

                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.Controls.Add(list);
                dialog.Controls.Add(buttons);
                dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.ActiveControl = list;

                if (dialog.ShowDialog() == DialogResult.OK && list.SelectedItems.Count == 1)
                {
                    selected.Add((X509Certificate2)list.SelectedItems[0].Tag);
                }
            }
            return selected;
        }
    }
}
