-- Example data for the README's start command (two employees, a fixed 08:00-17:00 schedule, the week of
-- 2026-01-05 with a national holiday on Tuesday 6). Loaded through the stand-in's proxy; it replaces what it loads.
delete from tblregistros where mptarjeta in ('0001', '0002');
delete from tblresumen where mpcodigo in (1, 2);
delete from tblpersonal where id in (1, 2);
delete from tblparcontasist;
delete from tblterminales where codigo = 'R1';
delete from tblgrupohorario where id = 1;
delete from tblhorariosgrupo where grcodigo = 1;
delete from tblhorarios where id = 1;
delete from tblitemhorario where hocodigo = 1;
delete from tblfestivos where fecha = '2026-01-06';
insert into tblparcontasist (tolatrasos) values ('00:05');
insert into tblterminales (codigo, calcula) values ('R1', 1);
insert into tblgrupohorario (id, rotativo) values (1, 0);
insert into tblhorariosgrupo (grcodigo, hocodigo, numdiasaplihorrot) values (1, 1, 7);
insert into tblhorarios (id, toleranciaatrasos, timbradasintermediasvariables, horasextrasendescanso, tiempomaximonormales,
    tiempomaximonocturnas, tiempomaximosuplementarias, tiempomaximoextraordinarias, quitacolentrada, quitacolsalida)
    values (1, '00:10', 0, 0, '00:00', '00:00', '00:00', '00:00', 0, 0);
insert into tblitemhorario (hocodigo, dia, numerohoras, esnocturna, horainicio, duracionjornada, numerotimbradas, entrada1, salida1)
    values (1, 1, '09:00', 0, '06:00', '14:00', 2, '08:00', '17:00'), (1, 2, '09:00', 0, '06:00', '14:00', 2, '08:00', '17:00'),
    (1, 3, '09:00', 0, '06:00', '14:00', 2, '08:00', '17:00'), (1, 4, '09:00', 0, '06:00', '14:00', 2, '08:00', '17:00'),
    (1, 5, '09:00', 0, '06:00', '14:00', 2, '08:00', '17:00');
insert into tblfestivos (fecha, tipoferiado) values ('2026-01-06', 'Nacional');
insert into tblpersonal (id, nombres, apellidos, tarjeta, tarjetac, situacion, lucodigo, grcodigo, fecaplihorrot, timbra,
    colchonentrada, colchonsalida, atrasosintermedios, sepagasuplementarias, sepagaextraordinarias, topesuplementarias, topeextraordinarias)
    values (1, 'Juan', 'Pérez', '0001', '0001', 1, 1, 1, '2026-01-01', 1, '00:00', '00:00', 1, 1, 1, '00:00', '00:00'),
           (2, 'Ana', 'Gómez', '0002', '0002', 1, 1, 1, '2026-01-01', 1, '00:00', '00:00', 1, 1, 1, '00:00', '00:00');
-- Juan: on time Monday, Wednesday and Friday, 25 minutes late Thursday; Ana: on time but Wednesday, with no punches
insert into tblregistros (mptarjeta, fechatxt, horatxt, terminal) values
    ('0001', '20260105', '0800', 'R1'), ('0001', '20260105', '1700', 'R1'), ('0001', '20260107', '0800', 'R1'),
    ('0001', '20260107', '1700', 'R1'), ('0001', '20260108', '0825', 'R1'), ('0001', '20260108', '1700', 'R1'),
    ('0001', '20260109', '0800', 'R1'), ('0001', '20260109', '1700', 'R1'), ('0002', '20260105', '0755', 'R1'),
    ('0002', '20260105', '1705', 'R1'), ('0002', '20260108', '0800', 'R1'), ('0002', '20260108', '1700', 'R1'),
    ('0002', '20260109', '0800', 'R1'), ('0002', '20260109', '1730', 'R1');
