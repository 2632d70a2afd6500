namespace GroupwareTypeLibrary { public class Account {} }
