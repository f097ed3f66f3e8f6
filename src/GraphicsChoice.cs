/*
 * A combo box of the graphics dialog whose items are fixed choices: the user picks one and never
 * types.
 */
using System.Windows.Forms;

public class GraphicsChoice : ComboBox {
    public GraphicsChoice() { DropDownStyle = ComboBoxStyle.DropDownList; }
}
