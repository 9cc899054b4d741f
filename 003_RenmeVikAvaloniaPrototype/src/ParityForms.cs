namespace RenmeVik.AvaloniaPrototype;
