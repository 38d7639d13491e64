namespace ValraDor.MVVM.ViewModels;

public enum SaveState { Idle, Busy, Success, Error }

public enum RcsStage { Session, PickBus, Configuring, Open = Session }
