// Stand-in for DevExtreme.AspNet.Mvc.StateStoringType (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum StateStoringType
{
    Custom, LocalStorage, SessionStorage
}
