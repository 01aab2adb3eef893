using Cwo.HostedGuests;
using IxnoRa.Blazor;
using IxnoRa.Services;
using static IxnoRa.Local;
