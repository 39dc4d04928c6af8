/*
 * Serves the form on GET and echoes the posted message after anti-forgery validation.
 */
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers;

public class HomeController : Controller
{
    [HttpGet]
    public IActionResult Index() => View();

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Index(string message) => Content(message);
}
