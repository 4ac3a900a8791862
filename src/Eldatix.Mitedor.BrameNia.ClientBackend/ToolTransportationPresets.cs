namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Common;
using LiteDB;
using Notifications;
using Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Tooling;
using System.ComponentModel;
