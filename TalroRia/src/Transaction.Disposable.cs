using System;

using NorlaZa;
using RaldaRio;
using RaldaRio.Commands;
using RaldaRio.Configuration;

using TalroRia.Posting;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
    }
}
