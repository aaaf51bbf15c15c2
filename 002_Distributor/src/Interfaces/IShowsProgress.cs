/*
 * Defines a set-only contract for pushing a title, a message and an integer progress value.
 */
using System;

namespace Distributor.Interfaces
{
    public interface IShowsProgress
    {
        string Title { set; }
        string Message { set; }
        int Progress { set; }
    }
}
