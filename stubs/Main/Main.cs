/*
 * STAND-IN for the game client Main.exe, which cannot be had here: a small window that stays open
 * until it is closed, so the launcher's Jugar has something to start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public static class GameClient {
    [STAThread]
    public static void Main() {
        Form window = new Form { Text = "MU (cliente de prueba)", ClientSize = new Size(400, 120) };
        window.Controls.Add(new Label { Text = "Cliente de prueba: cerrá esta ventana para salir.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(window);
    }
}
