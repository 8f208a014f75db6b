/*
 * Which page the launcher opens: the setup wizard or Odoo.
 */
namespace LibredooDesktop
{
    public enum Target
    {
        Wizard = 0,
        Odoo = 1,
    }
}
