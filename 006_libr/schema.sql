-- Tables named by lib_r's SQL; empresas goes into the session's own database.
create database if not exists efact_log;
create database if not exists efact_lco;
create table if not exists efact_log.log3 (lg_hora datetime, lg_prog varchar(100), lg_rfc varchar(13), lg_desc text);
create table if not exists efact_log.emails (em_id int auto_increment primary key, em_to text, em_from varchar(200), em_subject varchar(500), em_body text);
create table if not exists efact_log.emails_file (ef_id int, ef_line int, ef_nom_arch varchar(200), ef_text mediumtext);
create table if not exists efact_lco.cert_validos (rv_rfc varchar(13), rv_num_cert varchar(20), rv_obligaciones varchar(1), rv_status varchar(1), rv_inicia datetime, rv_termina datetime);
create table if not exists efact_lco.cert_validos2 like efact_lco.cert_validos;
create table if not exists empresas (emp_id varchar(20) primary key, emp_email_fact varchar(500), emp_email varchar(500));
