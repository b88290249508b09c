create table [Categories] ([Description] varchar(30) not null, [Code] varchar(4) not null primary key);
insert into [Categories] values ('Fasteners', 'FST'), ('Tools', 'TL'), ('Electrical', 'EL');

create table [Parts] ([PartNo] varchar(10) not null primary key, [Name] varchar(30) not null, [Qty] int,
    [Price] double, [Received] datetime, [InStock] bit, [Status] varchar(2), [Category] varchar(4));
insert into [Parts] values
    ('P01', 'Hex bolt', 120, 0.25, '2026-01-05 00:00:00', 1, 'OS', 'FST'),
    ('P02', 'Hex nut', 300, 0.1, '2026-01-05 00:00:00', 1, 'OS', 'FST'),
    ('P03', 'Washer', 500, 0.05, '2026-01-12 00:00:00', 1, 'BS', 'FST'),
    ('P04', 'Wood screw', 250, 0.08, '2026-01-19 00:00:00', 1, 'OS', 'FST'),
    ('P05', 'Rivet', 0, 0.12, '2026-02-02 00:00:00', 0, 'FA', 'FST'),
    ('P06', 'Claw hammer', 12, 14.5, '2026-02-09 00:00:00', 1, 'GL', 'TL'),
    ('P07', 'Screwdriver', 30, 6.75, '2026-02-09 00:00:00', 1, 'OS', 'TL'),
    ('P08', 'Spanner', 18, 9.9, '2026-02-16 00:00:00', 1, 'BS', 'TL'),
    ('P09', 'Pliers', 0, 8.25, '2026-02-23 00:00:00', 0, 'FA', 'TL'),
    ('P10', 'Hand saw', 6, 19.0, '2026-03-02 00:00:00', 1, 'GL', 'TL'),
    ('P11', 'Tape measure', 25, 7.5, '2026-03-09 00:00:00', 1, 'OS', 'TL'),
    ('P12', 'Spirit level', 9, 12.0, '2026-03-16 00:00:00', 1, 'BS', 'TL'),
    ('P13', 'Cable 10m', 40, 11.0, '2026-03-23 00:00:00', 1, 'OS', 'EL'),
    ('P14', 'Plug', 80, 2.2, '2026-03-30 00:00:00', 1, 'OS', 'EL'),
    ('P15', 'Socket', 60, 3.4, '2026-04-06 00:00:00', 1, 'BS', 'EL'),
    ('P16', 'Switch', 0, 4.1, '2026-04-13 00:00:00', 0, 'FA', 'EL'),
    ('P17', 'Fuse 13A', 200, 0.3, '2026-04-20 00:00:00', 1, 'OS', 'EL'),
    ('P18', 'Bulb', 150, 1.5, '2026-04-27 00:00:00', 1, 'GL', 'EL'),
    ('P19', 'Junction box', 35, 2.9, '2026-05-04 00:00:00', 1, 'OS', 'EL'),
    ('P20', 'Insulating tape', 90, 1.1, '2026-05-11 00:00:00', 1, 'BS', 'EL');
