namespace Dofus210Launcher
{
    // un compte du joueur ; Label est le nom affiche (le login si aucun nom n'est donne)
    class Account
    {
        public string Label, User, Password;

        public Account(string label, string user, string password)
        {
            User = user ?? "";
            Password = password ?? "";
            Label = string.IsNullOrEmpty(label) ? User : label;
        }
    }
}
